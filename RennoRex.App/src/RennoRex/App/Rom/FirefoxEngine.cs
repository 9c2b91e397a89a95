/*
 * Runs the Firefox board in one of two modes, chosen only by whether a WAV output path is given.
 * The real-time mode keeps the board, the laserdisc picture, the disc audio and the board's
 * overlay in step in a window. The offline mode steps the board in 1 ms slices with no window,
 * records its sound to a WAV file and can save overlay pictures. Both modes build the board
 * options from the command line the same way, send input through the shared binding table to the
 * board controls, and use the same non-volatile RAM helpers. Those helpers share the last-written
 * contents in a field so that unchanged data is not written again. Run raises the system timer
 * resolution around either mode and turns failures into exit codes.
 */
namespace RennoRex.App.Rom;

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
using RennoRex.Boards.Firefox;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Video;

/// <summary>
/// Firefox: runs the game board in step with the laserdisc video and audio, with the
/// game's overlay drawn over the disc picture. Without a window (--wav-out) it runs the
/// board alone and records the sound and the overlay pictures.
/// </summary>
public sealed class FirefoxEngine
{
    // The program-state byte in main RAM.
    private const int RamState = 111;

    /// <summary>
    /// The options for the whole run, read by both modes and every helper; set once in the
    /// constructor and never replaced.
    /// </summary>
    private readonly AppOptions _o;

    /// <summary>
    /// Scratch buffer for the board's own sound in the mixer callback. It is grown whenever a
    /// request is longer and never shrunk, so once it has reached the largest request size no
    /// further allocation happens per callback.
    /// </summary>
    private short[] _chipBuf = new short[8192];

    public FirefoxEngine(AppOptions options)
    {
        _o = options;
    }

    /// <summary>
    /// Asks the system for a 1 ms timer resolution, so the Thread.Sleep(1) at the end of each
    /// real-time loop iteration sleeps close to one millisecond; Run pairs it with timeEndPeriod in
    /// its finally block.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint timeBeginPeriod(uint ms);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint timeEndPeriod(uint ms);

    // ---------------------------------------------------------------------
    // Logging
    // ---------------------------------------------------------------------

    private readonly long _startTicks = Stopwatch.GetTimestamp();

    /// <summary>
    /// Prefixes each line with the seconds since this engine was constructed, right-aligned in
    /// seven characters with three decimals, so 2.5 s appears as "[  2.500]".
    /// </summary>
    private void Log(string message)
    {
        double elapsed = (double)(Stopwatch.GetTimestamp() - _startTicks) / Stopwatch.Frequency;
        Console.WriteLine($"[{elapsed,7:0.000}] {message}");
    }

    // ---------------------------------------------------------------------
    // Run
    // ---------------------------------------------------------------------

    /// <summary>Starts the emulation. Returns the process exit code.</summary>
    public int Run()
    {
        // Both timer calls are guarded because the P/Invoke throws DllNotFoundException where the
        // DLL is absent; the run then continues with the default timer resolution.
        try
        {
            timeBeginPeriod(1);
        }
        catch (DllNotFoundException)
        {
            // winmm.dll is a Windows file.
        }

        try
        {
            // Only the presence of --wav-out selects the offline mode; the other options are read
            // by whichever mode runs.
            return _o.WavOut != null ? RunOffline() : RunCore();
        }
        catch (RomLoadException ex)
        {
            // A ROM load failure prints the loader's own report and returns 3, the same code
            // RunCore returns for a missing frame or video file.
            Console.Error.WriteLine(ex.Result.FormatReport());
            return 3;
        }
        catch (Exception ex) when (ExitCodes.IsExpected(ex))
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            // Only exceptions that ExitCodes recognises are mapped to an exit code here; any other
            // exception leaves Run after the finally block has run.
            return ExitCodes.Classify(ex);
        }
        finally
        {
            try
            {
                // Restores the timer resolution on every way out of Run, including an exception
                // that is not caught above.
                timeEndPeriod(1);
            }
            catch (DllNotFoundException)
            {
            }
        }
    }

    /// <summary>The board switches named on the command line.</summary>
    public static FirefoxOptions BuildBoardOptions(AppOptions o)
    {
        // Starts from the FirefoxOptions defaults and overwrites a field only when its option was
        // given, so any switch left off keeps the board's own default. RunCore and RunOffline both
        // build their board from this.
        FirefoxOptions f = new();

        // Clocks and time bases.
        if (o.CpuMHz.HasValue)
        {
            // Converts MHz to Hz and rounds, so 1.5 becomes 1,500,000.
            f.MainClockHz = (long)Math.Round(o.CpuMHz.Value * 1_000_000d);
        }

        if (o.SoundCpuMHz.HasValue)
        {
            f.SoundClockHz = (long)Math.Round(o.SoundCpuMHz.Value * 1_000_000d);
        }

        if (o.AyClockHz.HasValue)
        {
            // The AY clock option sets the POKEY clock here, taken in Hz with no conversion.
            f.PokeyClockHz = o.AyClockHz.Value;
        }

        if (o.IrqHz.HasValue)
        {
            f.IrqHz = o.IrqHz.Value;
        }

        if (o.SndIrqHz.HasValue)
        {
            f.SoundIrqHz = o.SndIrqHz.Value;
        }

        if (o.SyncOffset.HasValue)
        {
            f.SyncIrqOffset = o.SyncOffset.Value;
        }

        // Disc timing.
        if (o.SeekFields.HasValue)
        {
            // These three options change only the player timing inside the options; everything
            // else about the player keeps its defaults.
            f.PlayerTiming.SeekFields = o.SeekFields.Value;
        }

        if (o.LongSeekFields.HasValue)
        {
            f.PlayerTiming.LongSeekFields = o.LongSeekFields.Value;
        }

        if (o.ReplyFields.HasValue)
        {
            f.PlayerTiming.ReplyEveryFields = o.ReplyFields.Value;
        }

        // DIP switches.
        DipPlan plan = GameSettings.Plan(o, "firefox");
        // The plan may be null, in which case both DIP bytes keep their defaults. Otherwise only a
        // byte the plan reports as changed is copied: byte 0 goes to Dip4103 and byte 1 to
        // Dip4104.
        if (plan != null)
        {
            if (plan.Changed(0))
            {
                f.Dip4103 = plan.Effective[0];
            }

            if (plan.Changed(1))
            {
                f.Dip4104 = plan.Effective[1];
            }
        }

        if (o.SpeechReadyHigh)
        {
            f.SpeechReadyIsHigh = true;
        }

        // Rendering.
        if (o.LayerOrder == "sprites")
        {
            // String options are compared with ==, which is exact and case-sensitive; any other
            // value, null included, leaves the default in place.
            f.Order = LayerOrder.SpritesAboveSurface;
        }

        if (o.Opacity == "solid")
        {
            f.LevelIsOpacity = false;
        }

        if (o.NoAlpha)
        {
            f.ShowAlpha = false;
        }

        if (o.ShowTargets)
        {
            f.ShowTargets = true;
        }

        if (o.HitFlash.HasValue)
        {
            f.HitFlashOpacity = o.HitFlash.Value;
        }

        // Game graphics.
        if (o.UnlimitedFuelTimer)
        {
            f.UnlimitedFuelTimer = true;
        }

        if (o.NoSprites)
        {
            f.ShowSprites = false;
        }

        if (o.SpriteOrigin != null)
        {
            // Pairs are given as "x,y" and parsed with the invariant culture, so "10,-4" gives 10
            // and -4. Parse errors and a missing second part are not caught here.
            string[] p = o.SpriteOrigin.Split(',');
            f.SpriteOriginX = int.Parse(p[0], CultureInfo.InvariantCulture);
            f.SpriteOriginY = int.Parse(p[1], CultureInfo.InvariantCulture);
        }

        if (o.SpriteScale != null)
        {
            string[] p = o.SpriteScale.Split(',');
            // The comma separates the two values, so the invariant culture keeps '.' as the
            // decimal point whatever the locale; "1.5,2" gives 1.5 and 2.
            f.SpriteScaleX = double.Parse(p[0], CultureInfo.InvariantCulture);
            f.SpriteScaleY = double.Parse(p[1], CultureInfo.InvariantCulture);
        }

        if (o.NoseFlip == "none")
        {
            f.NoseFlip = false;
        }

        if (o.SpriteStrips == "stored")
        {
            f.ReverseStrips = false;
        }

        if (o.Backdrop == "off")
        {
            f.ShowBackdrop = false;
        }

        if (o.AlphaBox == "level")
        {
            f.ColouredBoxesTransparent = false;
        }

        if (o.NoseOffset != null)
        {
            string[] p = o.NoseOffset.Split(',');
            f.NoseOffsetX = int.Parse(p[0], CultureInfo.InvariantCulture);
            f.NoseOffsetY = int.Parse(p[1], CultureInfo.InvariantCulture);
        }

        if (o.OverlayWindow != null)
        {
            // Four comma-separated integers in the order x, y, width, height.
            string[] p = o.OverlayWindow.Split(',');
            f.WindowX = int.Parse(p[0], CultureInfo.InvariantCulture);
            f.WindowY = int.Parse(p[1], CultureInfo.InvariantCulture);
            f.WindowWidth = int.Parse(p[2], CultureInfo.InvariantCulture);
            f.WindowHeight = int.Parse(p[3], CultureInfo.InvariantCulture);
        }

        return f;
    }

    // ---------------------------------------------------------------------
    // Non-volatile RAM (high scores)
    // ---------------------------------------------------------------------

    private string NvramPath()
    {
        // HighScoreKeeper decides which file holds this game's non-volatile RAM for these options;
        // SaveNvram writes only to this path.
        return HighScoreKeeper.FileFor(_o, "firefox");
    }

    /// <summary>
    /// Only read by LoadNvram as a fallback and never written by this class.
    /// </summary>
    private string LegacyNvramPath()
    {
        // Where this engine used to keep it.
        return Path.Combine(HighScoreKeeper.DataRoot(_o), "firefox.nvr");
    }

    private void LoadNvram(FirefoxBoard board)
    {
        // With --no-save-scores nothing is loaded, and SaveNvram returns early too, so the board
        // starts from its own non-volatile RAM contents.
        if (_o.NoSaveScores)
        {
            Log("non-volatile RAM (high scores): not kept (--no-save-scores)");
            return;
        }

        string path = NvramPath();
        try
        {
            // The legacy file is used only when the current file is missing and no explicit file
            // was named, so an explicit --nvram-file is never swapped for the legacy location.
            if (!File.Exists(path) && _o.NvramFile == null && File.Exists(LegacyNvramPath()))
            {
                path = LegacyNvramPath();
            }

            if (File.Exists(path))
            {
                byte[] d = File.ReadAllBytes(path);
                board.LoadNvram(d);
                // The snapshot is taken from the board after loading rather than from the raw
                // bytes, so SaveNvram compares against the board's own view of the loaded data.
                _nvramOnDisk = board.Nvram.ToArray();
                Log($"non-volatile RAM loaded from {path} ({d.Length} bytes)");
            }
            else
            {
                Log("no saved non-volatile RAM yet (" + NvramPath() + " is written when the program changes it)");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log("WARNING: non-volatile RAM not loaded: " + ex.Message);
        }
    }

    /// <summary>
    /// Null until a load or a save succeeds, after which it holds the contents known to be on disk;
    /// a null value makes the first dirty save always write.
    /// </summary>
    private byte[] _nvramOnDisk;

    private void SaveNvram(FirefoxBoard board)
    {
        // Returns unless the board reports a change. Contents equal to the snapshot are not
        // rewritten, but the dirty flag is still cleared so the same bytes are not compared again.
        // When the write throws, the flag stays set and the next call tries again.
        if (_o.NoSaveScores || !board.NvramDirty)
        {
            return;
        }

        string path = NvramPath();
        try
        {
            // A write that isn't new leaves the file and its timestamp alone.
            byte[] content = board.Nvram.ToArray();
            if (_nvramOnDisk == null || !content.AsSpan().SequenceEqual(_nvramOnDisk))
            {
                // WriteAtomic writes the file, and the snapshot is replaced only after it returns.
                HighScoreKeeper.WriteAtomic(path, content);
                _nvramOnDisk = content;
                Log("non-volatile RAM saved to " + path);
            }

            board.ClearNvramDirty();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log("WARNING: non-volatile RAM not saved: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------------
    // Core
    // ---------------------------------------------------------------------

    private int StickThrow => _o.StickThrow ?? 127;

    // The shared input front handles quit, fullscreen and restart; gamepad axis
    // motion goes to the game stick.
    private bool HandleInput(in PlatformEvent e, FirefoxControls controls, InputFront front, Action<bool> fullscreen,
        Action restart = null)
    {
        // Axis values go to the game controls, and the same event is still handed to the front,
        // which decides on quit, fullscreen and restart.
        if (e.Kind == PlatformEventKind.GamepadAxis)
        {
            controls.PadAxis((GamepadAxis)e.Axis, e.AxisValue);
        }

        // Returns true only for Quit. The fullscreen and restart delegates may be null (the
        // offline mode passes neither), and then those actions do nothing.
        switch (front.Process(in e))
        {
            case FrontAction.Quit:
                return true;
            case FrontAction.ToggleFullscreen:
                fullscreen?.Invoke(true);
                break;
            case FrontAction.Restart:
                restart?.Invoke();
                break;
        }

        return false;
    }

    /// <summary>
    /// Set by the input callback and consumed once per real-time loop iteration, which flips the
    /// pause gate; several presses inside one iteration collapse into a single toggle.
    /// </summary>
    private bool _pauseToggle;

    // The board-side arcade specials: the self-test switch and pause.
    private void OnArcadeSpecial(FirefoxBoard board, int code, bool down)
    {
        // Called for every arcade code on press and on release, after the controls have seen it;
        // only codes 14 and 19 are acted on, and only on press.
        switch (code)
        {
            case 14: // test
                if (down)
                {
                    // The board is reset right after the toggle, so each press both switches
                    // service mode and restarts the program.
                    bool on = board.ToggleServiceMode();
                    board.Reset();
                    Log("self-test " + (on ? "ON (0x4100 bit 2 low)" : "OFF") + ": the board was restarted");
                }

                break;
            case 19: // pause
                // Host-side; the menu freezes the game as well.
                if (down)
                {
                    _pauseToggle = true;
                }

                break;
        }
    }

    private int RunCore()
    {
        // The real-time mode. It opens the ROMs, disc, window and audio, wires the board to the
        // disc service and the sound mixer, then loops until quit or --max-seconds. Each loop
        // iteration handles events, runs the machine up to wall time minus paused time, shows the
        // disc picture and overlay, and takes timed screenshots and non-volatile RAM saves.
        Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");
        string framePath = Path.GetFullPath(_o.FrameFilePath);
        // A missing frame file returns 3 before anything else is opened.
        if (!File.Exists(framePath))
        {
            Console.Error.WriteLine("Frame file not found: " + framePath);
            return 3;
        }

        string sdlDir = _o.SdlDirectory != null ? Path.GetFullPath(_o.SdlDirectory) : null;

        InjectSchedule injections;
        try
        {
            // A malformed --inject schedule returns 2, which is kept separate from the 3 used for
            // missing files.
            injections = InjectSchedule.Parse(_o.Inject);
        }
        catch (FormatException ex)
        {
            Console.Error.WriteLine("--inject: " + ex.Message);
            return 2;
        }

        // ---- ROM set ----
        FirefoxRoms roms = FirefoxGame.LoadRoms(Path.GetFullPath(_o.RomsPath));
        // The count covers every file of every region in the game definition; this line is reached
        // only once LoadRoms has returned.
        Log("ROM set 'firefox' (Firefox) loaded " +
            $"(all {FirefoxGame.Definition.Regions.Sum(r => r.Files.Count)} files, checksums match)");

        // ---- Disc ----
        FrameFile frameFile = FrameFile.Load(framePath);
        // Locate derives the video, index and audio paths, the base path and the first disc frame
        // from the frame file and its location.
        DiscLocation location = DiscLocation.Locate(framePath, frameFile);

        if (!File.Exists(location.VideoPath))
        {
            Console.Error.WriteLine("Video file not found: " + location.VideoPath);
            return 3;
        }

        Log($"disc video: {Path.GetFileName(location.VideoPath)}" +
            $" (frame file says first disc frame {location.StartFrame})" +
            (location.IndexPath == null ? " (no index file: scanning the video)" : "") +
            (location.AudioPath == null ? "; no audio file" : $"; audio {Path.GetFileName(location.AudioPath)}"));

        // The index cache goes under the write directory when one is given, otherwise under the
        // user's local application data in ace/index-cache.
        string indexCacheDir = _o.WriteDirectory != null
            ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace", "index-cache");

        IFrameSource source = DiscOpener.Open(location.VideoPath, location.IndexPath, indexCacheDir, Log);

        if (_o.Fps != null)
        {
            Rational wanted = DiscOpener.ParseRate(_o.Fps);
            Log($"frame rate overridden: {source.Info.FrameRate} -> {wanted}");
            // The override wraps the source; info is read after it, so the new rate is what the
            // frame map, the fps log, the window aspect and the audio gate's frame period see.
            source = new RateOverrideSource(source, wanted);
        }

        VideoInfo info = source.Info;

        // ---- Machine ----
        FirefoxOptions boardOptions = BuildBoardOptions(_o);
        // The map turns a disc frame into a picture number as round((disc - Offset) × Scale): with
        // offset 10 and scale 1.25, disc frame 51 gives round(51.25) = 51. A non-null note is
        // logged as a warning.
        FrameMap map = FrameMap.ForFirefox(info, _o.FrameOffset, _o.FrameScale, out string mapNote);
        Log(string.Create(CultureInfo.InvariantCulture,
            $"frame mapping: picture = round((disc - {map.Offset}) x {map.Scale}) [{map.Profile}]"));
        if (mapNote != null)
        {
            Log("WARNING: " + mapNote);
        }

        // The rationals are converted to double only for logging and window sizing; 30000/1001
        // gives 29.97.
        double fps = (double)info.FrameRate.Num / info.FrameRate.Den;
        double aspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {fps:0.###} fps, {info.FrameCount} frames, aspect {aspect:0.###}");

        // ---- Window and platform ----
        int ovW = _o.OverlayWidth > 0 ? _o.OverlayWidth : 512;
        // An overlay size of zero or less falls back to 512 on that axis.
        int ovH = _o.OverlayHeight > 0 ? _o.OverlayHeight : 512;
        // The window: as asked, or 720 lines times the window scale at the disc's aspect.
        int windowWidth;
        int windowHeight;
        // When no explicit width is given, the height is 720 times the window scale, but at least
        // 120, and the width follows the disc aspect. Scale 0.5 at 4:3 gives 360 × 480, and scale
        // 0.1 gives 72, which is raised to 120 and so 160 wide.
        if (_o.WindowWidth > 0)
        {
            windowWidth = _o.WindowWidth;
            windowHeight = _o.WindowHeight;
        }
        else
        {
            windowHeight = Math.Max(120, (int)Math.Round(720d * (_o.WindowScaleGiven ? _o.WindowScale : 1d)));
            windowWidth = (int)Math.Round(windowHeight * aspect);
        }

        DiscVideoPlayer player = new(source, null, 8, true);

        using IDisplay display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - Firefox",
            WindowWidth = windowWidth,
            WindowHeight = windowHeight,
            Fullscreen = _o.Fullscreen,
            ShowCursor = _o.ShowCursor,
            VSync = _o.VSync,
            DisplayAspect = aspect,
            OverlayWidth = ovW,
            OverlayHeight = ovH,
            NativeLibraryDirectory = sdlDir,
        });

        Log($"SDL3: {PlatformLibrary.LoadedFrom}");

        // Stays null with --no-audio or when the device cannot be opened. Every later audio step
        // checks for null, and the disc audio is not opened without a device.
        IAudioOut audioOut = null;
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
                audioOut.Volume = (float)_o.Volume;
                string wavPath = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                // When ACE_DEBUG_WAV names a path, the device is wrapped after its volume is set,
                // and later volume changes are made through the wrapper.
                if (!string.IsNullOrEmpty(wavPath))
                {
                    audioOut = new WavTapAudioOut(audioOut, wavPath);
                }
            }
            catch (PlatformException ex)
            {
                Log($"WARNING: no audio device ({ex.Message}); running silent");
            }
        }

        // ---- Disc audio ----
        DiscAudio discAudio = null;
        // Disc audio needs both an audio file and a device; the listed failures only log a
        // warning, and the run continues with the board's sound alone.
        if (location.AudioPath != null && audioOut != null)
        {
            try
            {
                discAudio = DiscAudio.Open(location.AudioPath, 48000);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
            {
                Log($"WARNING: disc audio not available: {ex.Message}");
            }
        }

        // ---- Board, sound path and the disc service ----
        SoundMixer mixer = new(48000, 16);

        using DiscService disc = new(player, discAudio, 0, location.BasePath, 48000, _o.AudioOffsetMs / 1000d, Log);
        // The disc audio is folded to mono unless --disc-stereo is given.
        disc.Feeder.FoldToMono = !_o.DiscStereo;
        disc.Feeder.SeamlessResync = true;
        disc.Feeder.FoldGainDb = _o.FoldGainDb;
        // The gate measures wall time in seconds from Stopwatch and uses the video's frame period.
        FirefoxAudioGate audioGate = new(
            () => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency, info.FramePeriodSeconds);
        // A stub that returns 0, because AudioStateOverride is assigned before the board exists.
        // The lambdas capture the variable itself, so once it is reassigned after the board is
        // built they read the real RAM byte.
        Func<int> programState = () => 0;
        // On each call this sets both Flight and FreeRun from whether the program state is 7 or 8,
        // then evaluates the gate at the disc's current frame.
        disc.AudioStateOverride = () =>
        {
            // The disc audio is gated while the program is in state $07 or $08.
            bool searching = programState() is 7 or 8;
            audioGate.Flight = searching;
            audioGate.FreeRun = searching;
            return audioGate.Evaluate(disc.CurrentFrame);
        };
        DiscServiceTransport transport = new(disc, map);
        // The board reaches the disc only through the transport, which also applies the frame map;
        // the chip volume comes from --ay-volume.
        FirefoxBoard board = new(roms, transport, boardOptions, null)
        {
            ChipVolume = (float)_o.AyVolume,
        };
        // Loaded before the board is stepped for the first time, so the program starts from the
        // saved contents.
        LoadNvram(board);
        if (audioOut != null)
        {
            // Speech timed by machine time is enabled only when there is a device to hear it.
            board.EnableMachineTimeSpeech(48000, 40);
        }

        Log($"board: 6809 at {boardOptions.MainClockHz / 1_000_000.0:0.###} MHz, IRQ {boardOptions.IrqHz:0.##} Hz" +
            $" (sync offset {boardOptions.SyncIrqOffset}), sound 6502 at {boardOptions.SoundClockHz / 1_000_000.0:0.######} MHz," +
            $" IRQ {boardOptions.SoundIrqHz:0.#} Hz, " +
            $"4 x POKEY at {boardOptions.PokeyClockHz / 1_000_000.0:0.######} MHz, field every " +
            $"{(double)boardOptions.FieldPeriodNum / boardOptions.FieldPeriodDen * 1000:0.###} ms, " +
            $"player: search {boardOptions.PlayerTiming.SeekFields} field(s), reply every " +
            $"{boardOptions.PlayerTiming.ReplyEveryFields} fields");

        // Replaces the stub now that the board exists.
        programState = () => board.Ram[RamState];

        FirefoxControls controls = new(board, StickThrow);

        // bootMute and menuMute are written by the main loop and read by the mixer callback
        // whenever the pump asks for audio.
        bool bootMute = false;
        bool menuMute = false;

        // The board's own sound is mixed over the disc audio, except during a fast
        // start-up and while the menu is open.
        mixer.ExtraSource = stereo =>
        {
            // Fewer than one stereo pair, or either mute, leaves the disc audio buffer untouched.
            if (stereo.Length / 2 == 0 || bootMute || menuMute)
            {
                return;
            }

            if (_chipBuf.Length < stereo.Length)
            {
                _chipBuf = new short[stereo.Length];
            }

            Span<short> chip = _chipBuf.AsSpan(0, stereo.Length);
            board.RenderAudio(chip, 48000);
            for (int k = 0; k < stereo.Length; k++)
            {
                // The samples are added in int and then clamped, so 30000 + 5000 = 35000 becomes
                // 32767 instead of wrapping around.
                stereo[k] = (short)Math.Clamp(stereo[k] + chip[k], -32768, 32767);
            }
        };

        AudioPump pump = null;
        if (audioOut != null)
        {
            // The pump is started after ExtraSource is set, so its very first request already
            // includes the board's sound.
            pump = new AudioPump(audioOut, disc.Feeder, mixer, 0.08);
            pump.Start();
        }

        // These three handlers only log, and only with --verbose; the start-up handlers below
        // attach to the same player events.
        board.Player.SearchStarted += t =>
        {
            if (_o.Verbose)
            {
                Log($"player: search {t}");
            }
        };
        board.Player.CommandReceived += c =>
        {
            if (_o.Verbose)
            {
                Log("player: " + c);
            }
        };
        board.SoundCommandSent += (a, cmd) =>
        {
            if (_o.Verbose)
            {
                Log($"sound command {cmd:X2}");
            }
        };

        // Input. The menu is the shared overlay; the bindings are the shared, rebindable table.
        BindingTable bindings = _o.ResolvedBindings ?? BindingTable.Default("firefox", 80);
        // Each press and release goes first to the game controls and then to the board-side
        // specials (test and pause).
        InputMapper mapper = new(code => { controls.Arcade(code, true); OnArcadeSpecial(board, code, true); },
            code => { controls.Arcade(code, false); OnArcadeSpecial(board, code, false); }, bindings, Log);
        InputFront front = new(bindings, mapper, Log, null);
        MenuLayer menuCanvas = new(front.Menu, _o.TtfDirectory, _o.SdlDirectory, _o.UiFont);
        front.Menu.Configure(audioOut != null, true, true);
        // Applying DIP values from the menu writes both bytes into the live board options and then
        // calls SyncNvramWithDips. The session may be null, which is why restart calls it with ?.
        DipMenuSession dips = DipMenuSession.Attach("firefox", _o, front.Menu,
            bytes => { board.Options.Dip4103 = bytes[0]; board.Options.Dip4104 = bytes[1]; board.SyncNvramWithDips(); }, Log);

        // The game's own aids, switchable while playing.
        front.Menu.AddCheat("unlimited", "Unlimited fuel and timer", boardOptions.UnlimitedFuelTimer);
        // Only the "unlimited" cheat is handled; it flips the live board option without a reset.
        front.Menu.CheatChanged += (id, on) =>
        {
            if (id == "unlimited")
            {
                board.Options.UnlimitedFuelTimer = on;
                Log("cheat: unlimited fuel and timer " + (on ? "on" : "off"));
            }
        };
        // Volume changes from the menu are ignored when there is no audio device.
        SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen, volume =>
        {
            if (audioOut != null)
            {
                audioOut.Volume = (float)volume;
            }
        });

        // Set whenever something on screen has changed. The loop presents when it is set, and in
        // any case at least every quarter second.
        bool dirty = true;
        // The argument is ignored; each call flips fullscreen, tells the menu the new state and
        // marks the screen dirty.
        Action<bool> fullscreen = _ =>
        {
            display.Fullscreen = !display.Fullscreen;
            SessionSettings.FullscreenIs(front.Menu, display.Fullscreen);
            dirty = true;
        };
        // Pending DIP changes from the menu are committed before the reset, so the restarted
        // program sees them.
        Action restart = () => { dips?.Commit(); board.Reset(); dirty = true; };

        bool OnInput(in PlatformEvent e)
        {
            // Any key press or release marks the screen for presenting, whether or not the key
            // changed anything.
            if (e.Kind is PlatformEventKind.KeyDown or PlatformEventKind.KeyUp)
            {
                dirty = true;
            }

            return HandleInput(in e, controls, front, fullscreen, restart);
        }
        // Logs each gamepad known when the loop starts.
        foreach ((uint _, string text) in display.Input.Gamepads)
        {
            Log("gamepad: " + text);
        }

        // ---- Black I420 picture for the moments the disc picture is blanked ----
        byte[] blackYPlane = new byte[info.Width * info.Height];
        // Y = 16 and U = V = 128 make video-range black in I420. The chroma planes are half size,
        // rounded up, so a 721×480 picture has 361×240 chroma; the same buffer is passed for both
        // U and V.
        Array.Fill(blackYPlane, (byte)16);
        int chromaWidth = (info.Width + 1) / 2;
        int chromaHeight = (info.Height + 1) / 2;
        byte[] blackUVPlane = new byte[chromaWidth * chromaHeight];
        Array.Fill(blackUVPlane, (byte)128);

        MonotonicClock clock = MonotonicClock.Instance;
        // Wall-clock start of the run; elapsed time, the machine-time target and injection times
        // are all measured from here.
        long t0 = clock.Ticks;

        // Pausing freezes the game (picture, audio, laserdisc, game clock) together; so
        // does the menu.
        PauseGate pauseGate = new();
        bool paused = false;

        // -1 matches no frame number, so the next decoded frame is always submitted.
        int lastPresented = -1;
        bool blankShown = false;
        long lastPresent = 0;
        long loopEnd = 0;
        int overlayVersion = -1;
        long overlayRenders = 0;
        bool quit = false;

        // One screenshot per interval of the run time, including the menu.
        double nextShot = _o.ScreenshotDirectory != null ? _o.ScreenshotEverySeconds : double.MaxValue;
        byte[] shotBuffer = null;
        if (_o.ScreenshotDirectory != null)
        {
            Directory.CreateDirectory(_o.ScreenshotDirectory);
        }

        // A status line now and then in a long session.
        double nextReport = 10;

        // The non-volatile RAM on disk is kept up to date every couple of seconds (as well
        // as at a quit); the file is only written when its contents change.
        double nextNvramSave = 2;

        int shotIndex = 0;
        long schedulerStalls = 0;
        long longLoops = 0;
        long lagResets = 0;

        // ---- Start-up: run the game fast to its first disc search ----
        long firstDiscPs = -1; // machine time of the first disc command that plays or searches
        // Both handlers check for -1, so only the first search, or the first command starting with
        // "play", records the machine time.
        board.Player.SearchStarted += t =>
        {
            if (firstDiscPs < 0)
            {
                firstDiscPs = board.NowPs;
            }
        };
        board.Player.CommandReceived += c =>
        {
            if (firstDiscPs < 0 && c.StartsWith("play", StringComparison.Ordinal))
            {
                firstDiscPs = board.NowPs;
            }
        };
        // FastBoot is given the board's clock and RunUntil, plus a reason function that stays null
        // until the first search or PLAY. It also gets the speed (default 24 times real time) and
        // the first disc time.
        FastBoot boot = new(() => board.NowPs, board.RunUntil,
            () => board.Player.SearchCount > 0 ? "first search" : board.Player.PlayCount > 0 ? "first PLAY" : null,
            _o.BootSpeed ?? 24d, 20d, () => firstDiscPs);
        long lastStep = t0;
        // During the fast start-up the board's sound is muted and disc feeder channels 1 and 2 are
        // switched off; all three are restored when Step reports the end of start-up.
        if (boot.Fast)
        {
            bootMute = true;
            disc.Feeder.SetChannel(1, false);
            disc.Feeder.SetChannel(2, false);
            Log($"start-up of the program runs {_o.BootSpeed ?? 24d:0.##} times faster than real time (black and silent) until its first search; --no-fast-boot for real time");
        }

        // The baseline for the allocation rate in the run summary.
        long allocatedAtStart = GC.GetTotalAllocatedBytes(false);
        bool firstPictureLogged = false;
        int underflowStops = 0;
        Log($"running ({StartupClock.ProcessAgeMs():0} ms after the process start)");

        PlatformEvent platformEvent = default;
        VideoFrame frame = null;
        while (!quit)
        {
            long now = clock.Ticks;
            // A gap of more than 1/15 s (about 67 ms) between the end of one iteration and the
            // start of the next counts as a scheduler stall.
            if (loopEnd != 0 && now - loopEnd > clock.TicksPerSecond / 15)
            {
                schedulerStalls++;
                Log($"loop was not scheduled for {clock.SecondsBetween(loopEnd, now) * 1000:0} ms");
            }

            double elapsed = clock.SecondsBetween(t0, now);
            // --max-seconds counts wall time from t0, paused time included.
            if (_o.MaxSeconds > 0 && elapsed >= _o.MaxSeconds)
            {
                Log("--max-seconds reached");
                break;
            }

            // All pending events are drained even after a quit, and the loop breaks only after
            // front.Update.
            while (display.TryPollEvent(out platformEvent))
            {
                if (OnInput(in platformEvent))
                {
                    quit = true;
                }
            }

            // Injected events are due at wall seconds since t0, so they run through the same input
            // path as real ones.
            while (injections.TryTake(elapsed, out InjectEvent injected))
            {
                PlatformEvent injectedEvent = injected.ToPlatformEvent();
                Log("inject: " + (injected.PadButton < 0 ? "key " + injected.Scancode : "pad button " + injected.PadButton) +
                    " " + (injected.Down ? "down" : "up"));
                if (OnInput(in injectedEvent))
                {
                    quit = true;
                }
            }

            front.Update();
            if (quit)
            {
                break;
            }

            // Consumed here and handed to the gate, which also takes the menu into account.
            if (_pauseToggle)
            {
                _pauseToggle = false;
                pauseGate.ToggleUser();
            }

            // Update returns true only when the pause state changed; the disc service is paused
            // along with it.
            if (pauseGate.Update(front.MenuOpen, now))
            {
                paused = pauseGate.Paused;
                disc.SetHostPaused(paused);
                Log(front.MenuOpen ? "paused (menu)" : paused ? "paused" : "resumed");
            }

            // The board's sound follows the menu every iteration, apart from the pause gate.
            menuMute = front.MenuOpen;
            long eventsDone = clock.Ticks;

            // ---- Machine ----
            double step = clock.SecondsBetween(lastStep, now);
            lastStep = now;
            if (!paused)
            {
                // The target is wall time minus paused time, in picoseconds: 12.5 s elapsed with 2
                // s paused gives 10.5e12. Step runs the board towards it and returns true once,
                // when the fast start-up ends.
                long targetPs = (long)(clock.SecondsBetween(t0, now) * 1e12)
                    - (long)(pauseGate.PausedTicks * 1e12 / clock.TicksPerSecond);
                if (boot.Step(step, targetPs))
                {
                    bootMute = false;
                    board.ResyncSpeech();
                    disc.Feeder.SetChannel(1, true);
                    disc.Feeder.SetChannel(2, true);
                    overlayVersion = -1;
                    Log($"start-up over ({boot.EndReason}): {board.NowPs / 1e12:0.0} s of program time ran in {boot.FastWallSeconds:0.0} s");
                }

                // Copied every unpaused step so the run summary sees the latest count.
                lagResets = boot.LagResets;
            }

            // The transport always holds back steps, and during program states 7 and 8 it holds
            // back only jumps; Service then applies them.
            bool searching = programState() is 7 or 8;
            transport.HoldBackSteps = true;
            transport.HoldBackJumpOnly = searching;
            transport.Service();

            // Logs only when the underflow count has changed since the last check.
            if (_o.Verbose && board.Speech is Tms5220Speech speech && speech.Chip.UnderflowStops != underflowStops)
            {
                underflowStops = speech.Chip.UnderflowStops;
                Log($"speech: a phrase stopped because the FIFO ran dry ({underflowStops} so far), program state {board.Ram[RamState]:X2}, speech bytes sent {board.SpeechBytes}");
            }

            disc.Update();
            // Frames are taken from the disc service and dropped; the picture shown comes from
            // player.TryGetCurrentFrame below.
            while (disc.TryTakeFrame(out _))
            {
            }

            // ---- Picture ----
            bool blank = boot.Fast || _o.Squelch && board.Player.VideoSquelched || board.Player.LongSeeking;
            // Black is submitted only on entering blank. Leaving blank resets lastPresented, so
            // the next frame is submitted even if its number is unchanged.
            if (blank != blankShown)
            {
                blankShown = blank;
                if (blank)
                {
                    display.SubmitI420(info.Width, info.Height, blackYPlane, info.Width, blackUVPlane, chromaWidth,
                        blackUVPlane, chromaWidth);
                    dirty = true;
                }
                else
                {
                    lastPresented = -1;
                }
            }

            long machineDone = clock.Ticks;
            if (!blankShown && player.TryGetCurrentFrame(out frame))
            {
                // A frame is submitted only when its number changed, and it is disposed either
                // way.
                if (frame.Number != lastPresented)
                {
                    display.SubmitI420(frame.Width, frame.Height, frame.Y, frame.YStride, frame.U, frame.UStride,
                        frame.V, frame.VStride);
                    lastPresented = frame.Number;
                    if (!firstPictureLogged)
                    {
                        firstPictureLogged = true;
                        Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms after the process start (disc picture {frame.Number})");
                    }

                    dirty = true;
                }

                frame.Dispose();
            }

            // The overlay is re-rendered only when the board's video version changes, and never
            // during fast start-up.
            if (!boot.Fast && board.Video.Version != overlayVersion)
            {
                overlayVersion = board.Video.Version;
                IOverlayCanvas canvas = display.Overlay;
                board.Video.RenderRgba(canvas.Pixels, canvas.Width, canvas.Height);
                canvas.MarkDirty();
                overlayRenders++;
                dirty = true;
            }

            long pictureDone = clock.Ticks;
            if (elapsed >= nextShot)
            {
                // Adding the interval keeps the schedule's phase. At most one shot is taken per
                // iteration, so after a slow iteration a shot already past due is taken on the
                // next one.
                nextShot += _o.ScreenshotEverySeconds;
                SaveScreenshot(player, display, info, aspect, blankShown, ref shotBuffer, elapsed, ++shotIndex, board);
                if (front.MenuOpen)
                {
                    menuCanvas.SaveShot(_o.ScreenshotDirectory, shotIndex, elapsed);
                }
            }

            long shotDone = clock.Ticks;
            // Sync returns true when the menu layer changed the display.
            if (menuCanvas.Sync(display))
            {
                dirty = true;
            }

            // A quarter-second ceiling presents the window even when nothing changed.
            if (dirty || now - lastPresent > clock.TicksPerSecond / 4)
            {
                display.Present();
                lastPresent = now;
                dirty = false;
            }

            if (elapsed >= nextNvramSave)
            {
                // The next save is due 2 s after this one, not on a fixed grid; SaveNvram writes
                // only when the board's contents changed.
                nextNvramSave = elapsed + 2;
                SaveNvram(board);
            }

            if (_o.Verbose && elapsed >= nextReport)
            {
                // The status line repeats every 10 s of elapsed time, and only with --verbose.
                nextReport += 10;
                Log($"status: state {board.Ram[RamState]:X2}, disc frame {board.Player.Frame}, fields {board.Fields}, " +
                    $"searches {board.Player.SearchCount}, late {player.LateFrames}, skipped {player.SkippedFrames}, " +
                    $"overlay renders {overlayRenders}" +
                    (pump == null ? "" : $", audio underruns {pump.Underruns}, resyncs {disc.Feeder.Resyncs}"));
            }

            long loopDone = clock.Ticks;
            // An iteration over 1/15 s is logged with each phase's share, measured between the
            // timestamps taken through the loop.
            if (loopDone - now > clock.TicksPerSecond / 15)
            {
                longLoops++;
                Log($"long loop iteration {clock.SecondsBetween(now, loopDone) * 1000:0} ms: " +
                    $"events {clock.SecondsBetween(now, eventsDone) * 1000:0}, " +
                    $"machine {clock.SecondsBetween(eventsDone, machineDone) * 1000:0}, " +
                    $"picture {clock.SecondsBetween(machineDone, pictureDone) * 1000:0}, " +
                    $"screenshot {clock.SecondsBetween(pictureDone, shotDone) * 1000:0}, " +
                    $"present {clock.SecondsBetween(shotDone, loopDone) * 1000:0}");
            }

            loopEnd = clock.Ticks;
            // With the 1 ms timer resolution from Run, this holds the loop to about one iteration
            // per millisecond at most.
            Thread.Sleep(1);
        }

        // ---- Shut-down and the run summary ----
        double ran = clock.SecondsBetween(t0, clock.Ticks);
        Log("shutting down");
        SaveNvram(board);
        // Bytes divided by 1.048576e6 gives MiB, so 52,428,800 bytes over 10 s is 5.00 MB/s; ran >
        // 0 guards the division.
        double allocationRate = ran > 0 ? (GC.GetTotalAllocatedBytes(false) - allocatedAtStart) / 1.048576e6 / ran : 0;
        // Process CPU time over wall time: 3 s of CPU over 10 s is 30 %. The value can pass 100
        // when several threads are busy.
        double cpuPercent = ran > 0 ? Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / ran * 100 : 0;
        if (player.DecoderError != null)
        {
            Log("video decoder error: " + player.DecoderError.Message);
        }

        if (pump?.Error != null)
        {
            Log("audio thread error: " + pump.Error.Message);
        }

        CultureInfo inv = CultureInfo.InvariantCulture;
        FirefoxPlayer discPlayer = board.Player;
        Log("---- run summary ----");
        Log(string.Create(inv,
            $"ran {ran:0.0} s; machine time {board.NowPs / 1e12:0.0} s, {board.Main.Cycles} main 6809 + " +
            $"{board.Sound.Cycles} sound 6502 cycles, {board.Fields} fields, catch-up limit hit {lagResets}x"));
        Log(string.Create(inv,
            $"player: {discPlayer.SearchCount} searches ({discPlayer.OutOfRangeSearches} out of range), " +
            $"{discPlayer.HoldCount} holds, {discPlayer.PlayCount} play, {discPlayer.UnknownCount} unknown commands, " +
            $"{discPlayer.IdleCount} idle messages; {discPlayer.MessagesQueued} replies queued, " +
            $"{discPlayer.MessagesRead} read, {discPlayer.MessagesSkipped} held back; unmapped board accesses " +
            $"{board.UnmappedAccesses} (sound CPU {board.SoundUnmappedAccesses}); illegal opcodes " +
            $"{board.Cpu.IllegalOpcodeCount}/{board.SoundCpu.IllegalOpcodeCount}, sound CPU jammed {board.SoundCpu.Jammed}"));
        Log(string.Create(inv,
            $"sound: {board.SoundCommands} commands, {board.SoundReplies} replies, {board.PokeyWrites.Sum()} POKEY register writes, " +
            $"{board.SpeechBytes} speech bytes; picture: late {player.LateFrames}, skipped {player.SkippedFrames}; " +
            $"overlay renders {overlayRenders}; watchdog kicks {board.WatchdogKicks}"));
        if (pump != null)
        {
            Log(string.Create(inv,
                $"audio: underruns {pump.Underruns}, chunks {pump.Chunks}, smallest queue {pump.MinQueuedSeconds * 1000:0} ms, " +
                $"re-syncs {disc.Feeder.Resyncs}, largest drift {disc.Feeder.MaxDriftSeconds * 1000:0} ms, " +
                $"peak {pump.Peak * 100.0 / 32768:0} %"));
        }

        if (board.Speech is Tms5220Speech speechChip)
        {
            Log(string.Create(inv,
                $"speech: {speechChip.Chip.FramesDecoded} frames decoded, {speechChip.Chip.UnderflowStops} phrases cut off (FIFO ran dry), " +
                $"{speechChip.Chip.OverflowedWrites} bytes dropped (FIFO full)"));
        }

        Log(string.Create(inv,
            $"cpu: {cpuPercent:0.0} % of one core; managed allocation {allocationRate:0.00} MB/s; " +
            $"long loop iterations {longLoops}, scheduler stalls {schedulerStalls}"));

        // The pump is disposed before the output it writes to; the display and the disc service
        // are disposed by their using declarations when the method returns.
        pump?.Dispose();
        audioOut?.Dispose();
        return 0;
    }

    private void SaveScreenshot(DiscVideoPlayer player, IDisplay display, VideoInfo info, double aspect,
        bool squelched, ref byte[] buffer, double elapsed, int index, FirefoxBoard board)
    {
        // The output is as tall as the video and as wide as the disc aspect gives, so 480 at 4:3
        // is 640. The buffer is allocated on the first call and reused through ref afterwards.
        IOverlayCanvas canvas = display.Overlay;
        int outHeight = info.Height;
        int outWidth = (int)Math.Round(outHeight * aspect);
        buffer ??= new byte[outWidth * outHeight * 3];

        VideoFrame frame = null;
        try
        {
            // While the picture is blanked no frame is fetched, so the shot shows the overlay over
            // black.
            if (!squelched)
            {
                player.TryGetCurrentFrame(out frame);
            }

            if (frame != null)
            {
                Compositor.Compose(frame.Y, frame.U, frame.V, frame.Width, frame.Height,
                    canvas.Pixels, canvas.Width, canvas.Height, outWidth, outHeight, buffer);
            }
            else
            {
                // No frame to show: the game's overlay over an empty (black) disc picture.
                Compositor.Compose([], [], [], 0, 0, canvas.Pixels, canvas.Width, canvas.Height,
                    outWidth, outHeight, buffer);
            }

            string file = Path.Combine(_o.ScreenshotDirectory,
                string.Create(CultureInfo.InvariantCulture, $"shot_{index:000}_{elapsed:000.0}s.png"));
            File.WriteAllBytes(file, PngEncoder.Encode(outWidth, outHeight, buffer, 3));

            (byte ax, byte ay) = board.Stick;
            Log($"screenshot {Path.GetFileName(file)} (program state {board.Ram[RamState]:X2}," +
                $" disc frame {board.Player.Frame}, shown video frame {frame?.Number.ToString() ?? "none"}," +
                $" stick A={ax:X2} B={ay:X2}, {(squelched ? "search blanking" : "video")}," +
                $" overlay pixels alpha {board.Video.AlphaPixels} sprite {board.Video.SpritePixels})");
        }
        finally
        {
            // The frame is disposed even when composing or writing throws.
            frame?.Dispose();
        }
    }

    // ---------------------------------------------------------------------
    // Offline: run the game with no disc or window and save the overlay AND the sound
    // ---------------------------------------------------------------------

    private int RunOffline()
    {
        // The offline mode. It runs a simulated board for --max-seconds (default 20) in 1 ms
        // steps, applying injected input at simulated times. It collects 48 stereo samples per
        // step and can write overlay pictures. It then writes the WAV file and a summary.
        InjectSchedule injections;
        try
        {
            injections = InjectSchedule.Parse(_o.Inject);
        }
        catch (FormatException ex)
        {
            Console.Error.WriteLine("--inject: " + ex.Message);
            return 2;
        }

        FirefoxRoms roms = FirefoxGame.LoadRoms(Path.GetFullPath(_o.RomsPath));
        Log("ROM set 'firefox' (Firefox) loaded");

        FirefoxOptions boardOptions = BuildBoardOptions(_o);
        // A simulated board with no disc service or window.
        FirefoxBoard board = FirefoxBoard.CreateSimulated(roms, boardOptions, null, 1, 54084);
        board.ChipVolume = (float)_o.AyVolume;
        // Every disc search, one line each, when ACE_FIREFOX_SEARCHLOG=<path> is set.
        StreamWriter searchLog = null;
        // When ACE_FIREFOX_SEARCHLOG names a path, each search writes one CSV row: fields, state
        // in hex, current frame, target, and 1 or 0 for a long seek.
        string logPath = Environment.GetEnvironmentVariable("ACE_FIREFOX_SEARCHLOG");
        if (!string.IsNullOrEmpty(logPath))
        {
            searchLog = new StreamWriter(logPath);
            searchLog.WriteLine("field,state,from,target,long");
            board.Player.SearchStarted += t =>
                searchLog.WriteLine($"{board.Fields},{board.Ram[RamState]:X2},{board.Player.Frame},{t},{(board.Player.LongSeeking ? 1 : 0)}");
        }

        // Non-volatile RAM is loaded and saved here only when a file is named explicitly, so an
        // offline run leaves the default file alone.
        if (_o.NvramFile != null)
        {
            LoadNvram(board);
        }

        FirefoxControls controls = new(board, StickThrow);
        BindingTable bindings = _o.ResolvedBindings ?? BindingTable.Default("firefox", 80);
        InputMapper mapper = new(code => { controls.Arcade(code, true); OnArcadeSpecial(board, code, true); },
            code => { controls.Arcade(code, false); OnArcadeSpecial(board, code, false); }, bindings, null);
        long virtualMs = 0;
        // The front is given the simulated milliseconds as its clock, so its timing follows
        // simulated time rather than the wall clock.
        InputFront front = new(bindings, mapper, null, () => virtualMs);

        double seconds = _o.MaxSeconds > 0 ? _o.MaxSeconds : 20;
        // One window is one millisecond: 20 s gives 20,000 windows and 20,000 × 48 × 2 = 1,920,000
        // samples.
        int windows = (int)Math.Round(seconds * 1000);
        short[] audio = new short[windows * 48 * 2];
        double nextShot = _o.ScreenshotDirectory != null ? _o.ScreenshotEverySeconds : double.MaxValue;
        if (_o.ScreenshotDirectory != null)
        {
            Directory.CreateDirectory(_o.ScreenshotDirectory);
        }

        int shotIndex = 0;

        byte[] shotBuffer = new byte[512 * 512 * 4];
        for (int w = 0; w < windows; w++)
        {
            double now = w / 1000.0;
            virtualMs = w;
            front.Update();
            // Injected events are applied at simulated seconds. The quit result of HandleInput is
            // not used, so the run always lasts the full length.
            while (injections.TryTake(now, out InjectEvent injected))
            {
                PlatformEvent pe = injected.ToPlatformEvent();
                HandleInput(in pe, controls, front, null);
            }

            // (w + 1) × 1e9 ps is the end of millisecond w. The 96 samples that follow are the 48
            // stereo pairs for that millisecond at 48 kHz.
            board.RunUntil((w + 1) * 1_000_000_000L);
            board.RenderAudio(audio.AsSpan(w * 48 * 2, 96), 48000);
            if (now >= nextShot)
            {
                nextShot += _o.ScreenshotEverySeconds;
                string path = Path.Combine(_o.ScreenshotDirectory,
                    string.Create(CultureInfo.InvariantCulture, $"overlay_{++shotIndex:000}_{now:000.0}s.png"));
                // The overlay is drawn over a fixed background, since there is no disc picture in
                // this mode.
                File.WriteAllBytes(path, RenderOverlayOnBackground(board, shotBuffer));
                Log($"overlay picture {Path.GetFileName(path)} (program state {board.Ram[RamState]:X2}, disc frame {board.Player.Frame})");
            }
        }

        searchLog?.Dispose();

        WriteWav(_o.WavOut, audio, 48000);
        int peak = 0;
        // The peak absolute sample is reported as a percentage of 32768.
        foreach (short s in audio)
        {
            peak = Math.Max(peak, Math.Abs((int)s));
        }

        FirefoxPlayer player = board.Player;
        Log(string.Create(CultureInfo.InvariantCulture,
            $"wrote {_o.WavOut} ({seconds:0.#} s, 48 kHz stereo, peak {peak * 100.0 / 32768:0} %);" +
            $" program state {board.Ram[RamState]:X2}, {board.Fields} fields, {player.SearchCount} searches," +
            $" {board.SoundCommands} sound commands, {board.PokeyWrites.Sum()} POKEY writes, {board.SpeechBytes} speech bytes," +
            $" illegal opcodes {board.Cpu.IllegalOpcodeCount}/{board.SoundCpu.IllegalOpcodeCount}"));
        if (board.SoundCommandLog.Count > 0)
        {
            // Shows at most the first 40 logged sound commands, in hex.
            Log("sound commands (first 40): " + string.Join(" ", board.SoundCommandLog.Take(40).Select(x => x.ToString("X2"))));
        }

        if (_o.NvramFile != null)
        {
            // SaveNvram still writes nothing unless the board's contents are dirty and differ from
            // the snapshot.
            SaveNvram(board);
        }

        return 0;
    }

    // The mixed overlay picture over a dark blue background at 640x480, for the offline screenshots.
    private static byte[] RenderOverlayOnBackground(FirefoxBoard board, byte[] rgbaBuffer)
    {
        const int W = 640, H = 480; // 4:3
        // Renders the 512×512 RGBA overlay into the caller's buffer, then scales it to 640×480 by
        // nearest neighbour.
        board.Video.RenderRgba(rgbaBuffer.AsSpan(0, 512 * 512 * 4), 512, 512);
        byte[] picture = new byte[W * H * 3];
        for (int y = 0; y < H; y++)
        {
            for (int x = 0; x < W; x++)
            {
                // Integer division picks the source pixel: x = 639 maps to 639 × 512 / 640 = 511,
                // and y = 479 maps to 510.
                int s = ((y * 512 / H) * 512 + x * 512 / W) * 4;
                int a = rgbaBuffer[s + 3];
                int p = (y * W + x) * 3;
                // Blends each channel over the background (24, 40, 64) by alpha, with +127 for
                // rounding. Alpha 255 keeps the source; with alpha 128, red 200 gives (25600 +
                // 3048 + 127) / 255 = 112.
                picture[p] = (byte)((rgbaBuffer[s] * a + 24 * (255 - a) + 127) / 255);
                picture[p + 1] = (byte)((rgbaBuffer[s + 1] * a + 40 * (255 - a) + 127) / 255);
                picture[p + 2] = (byte)((rgbaBuffer[s + 2] * a + 64 * (255 - a) + 127) / 255);
            }
        }

        return PngEncoder.Encode(W, H, picture, 3);
    }

    // ---------------------------------------------------------------------
    // PCM test recording
    // ---------------------------------------------------------------------

    /// <summary>16 bit PCM .WAV, stereo.</summary>
    public static void WriteWav(string path, ReadOnlySpan<short> stereo, int rate)
    {
        // Creates the target directory first, then writes a 44-byte header followed by the
        // samples.
        string dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (dir != null)
        {
            Directory.CreateDirectory(dir);
        }

        using FileStream fs = File.Create(path);
        using BinaryWriter w = new(fs);
        // Each 16-bit sample is 2 bytes, so 1,920,000 samples give 3,840,000 data bytes. The RIFF
        // size field is 36 plus that, because it counts the rest of the header after the first 8
        // bytes.
        int dataLength = stereo.Length * 2;
        w.Write("RIFF"u8);
        w.Write(36 + dataLength);
        w.Write("WAVEfmt "u8);
        w.Write(16);
        w.Write((short)1);
        w.Write((short)2);
        w.Write(rate);
        // PCM format 1, two channels, a byte rate of rate × 4 (two channels of 2 bytes), a block
        // align of 4 and 16 bits; BinaryWriter writes these little-endian as WAV requires.
        w.Write(rate * 4);
        w.Write((short)4);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(dataLength);
        // The samples are written as their raw memory bytes, which matches the little-endian WAV
        // layout on a little-endian host.
        w.Write(MemoryMarshal.AsBytes(stereo));
    }
}
