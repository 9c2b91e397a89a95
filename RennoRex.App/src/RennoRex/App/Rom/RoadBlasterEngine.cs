using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using RennoRex;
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

namespace RennoRex.App.Rom
{
    /// <summary>
    /// Runs Road Blaster: the lifecycle (disc, board, graphics, audio), the screenshot action and
    /// the logs.  `--frame-offset` tunes the disc-to-picture frame mapping and `--frame-scale`
    /// departs from the hardware rate; `--inject` injects keys and pad buttons mid-run.
    /// <para>
    /// Inputs are read on the main thread; gamepad polling needs SDL's video subsystem, which SDL
    /// ties to the thread that created the window.
    /// </para>
    /// </summary>
    public sealed class RoadBlasterEngine
    {
        private readonly AppOptions _o;
        private bool _pauseToggle;     // set from the loop, consumed by the pause gate
        private bool _gasKey;          // gas and turbo keys both drive the gas input
        private bool _turboKey;
        // Windows-only multimedia timer resolution for the run.
        [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

        /// <summary>Stopwatch ticks when the engine was created; for the times in the log.</summary>
        private readonly long _startTicks = Stopwatch.GetTimestamp();

        public RoadBlasterEngine(AppOptions options) { _o = options; }

        private void Log(string message)
        {
            // Seconds since the engine was created.
            double t = (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency;
            // The time is padded to seven characters, for example "[ 12.345]".
            Console.WriteLine($"[{t,7:0.000}] {message}");
        }

        public int Run()
        {
            // Windows: finer timer resolution for Thread.Sleep/SDL_Delay during the run.  A no-op on
            // Linux; restored in the finally block so the process does not keep the higher rate.
            try { timeBeginPeriod(1); } catch (DllNotFoundException) { /* not Windows */ }
            // A ROM set failure prints its report and exits 3. Expected errors exit with their
            // classified code, and anything else propagates.
            try { return RunCore(); }
            catch (RomLoadException ex) { Console.Error.WriteLine(ex.Result.FormatReport()); return 3; }
            catch (Exception ex) when (ExitCodes.IsExpected(ex))
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return ExitCodes.Classify(ex);
            }
            finally { try { timeEndPeriod(1); } catch (DllNotFoundException) { } }
        }

        /// <summary>Builds the board model's options from the command line.</summary>
        public static CobraOptions BuildBoardOptions(AppOptions o)
        {
            var opt = new CobraOptions
            {
                ColourModel = CobraColourModel.Formula,
                LayerCSet = -1,
                PlaneOrder = CobraPlaneOrder.Natural,
                SteeringAutoCenter = o.SteeringReturn != "off",
                // The transmit flag is cleared by reading the sound command.
                SoundLatchReadClearsIrq = true,
                InvertPalette = true,
                PaletteZeroAs = 1,
                // The hardware shade order; the other orders can be requested with ACE_COBRA_COLOURS.
                ColourOrder = CobraColourOrder.BlueGreenRed,
                SpriteColourOrder = CobraColourOrder.BlueGreenRed,
            };
            if (o.CpuMHz.HasValue)
            {
                // One MHz value sets both CPU clocks, for example 1.5 gives 1500000 Hz each.
                opt.MainClockHz = opt.SoundClockHz = (long)Math.Round(o.CpuMHz.Value * 1e6);
            }
            if (o.AyClockHz.HasValue) opt.AyClockHz = o.AyClockHz.Value;
            if (o.SoundNmiHz.HasValue) opt.SoundNmiHz = o.SoundNmiHz.Value;
            if (o.Baud.HasValue) opt.BaudRate = o.Baud.Value;
            var dip = GameSettings.Plan(o, "roadblaster");
            if (dip != null)
            {
                // Only banks the settings plan reports as changed override the board's own
                // defaults.
                if (dip.Changed(0)) opt.DipRaw1002 = dip.Effective[0];
                // Only the low four bits are kept; the startup log prints this DIP as a single hex
                // digit.
                if (dip.Changed(1)) opt.DipRaw1001 = (byte)(dip.Effective[1] & 0x0F);
            }
            if (o.SearchLatencyMs.HasValue) opt.Timing.SearchLatencySeconds = o.SearchLatencyMs.Value / 1000.0;
            if (o.MinSeekMs.HasValue) opt.Timing.MinSeekSeconds = o.MinSeekMs.Value / 1000.0;
            if (o.SeekFramesPerMs.HasValue) opt.Timing.SeekFramesPerMs = o.SeekFramesPerMs.Value;
            // A fixed search time replaces the distance formula (see the player log line below).
            if (o.SearchMs.HasValue) opt.Timing.FixedSeconds = o.SearchMs.Value / 1000.0;
            // Apart from "off", the value is read as single digits at positions 0, 2 and 4. For
            // example, "2,1,5" gives set 2, bank 1, palette 5, so it needs at least five
            // characters.
            if (o.LayerC == "off") opt.LayerCSet = -1;
            else if (o.LayerC != null)
            {
                opt.LayerCSet = o.LayerC[0] - '0';
                opt.LayerCBank = o.LayerC[2] - '0';
                opt.LayerCPalette = o.LayerC[4] - '0';
            }
            if (o.SpriteLayout == "spec") opt.TransposedFrame = false;
            if (o.PaletteRule == "attr") opt.PaletteRule = PaletteRule.Attribute;
            else if (o.PaletteRule == "zero") opt.PaletteRule = PaletteRule.Zero;
            // The remaining candidate axes, exposed for the A/B comparison.
            switch (Environment.GetEnvironmentVariable("ACE_COBRA_COLOURS")?.ToLowerInvariant())
            {
                case "formula": opt.ColourModel = CobraColourModel.Formula; break;
                // The first-guess decode: hardware shade orders, sprite palette 0, layer C
                // palette 5, natural planes, the zero-suppression palette rule and an
                // always-open layer C gate.
                case "first-guess":
                    opt.SpriteColourOrder = CobraColourOrder.BlueGreenRed;
                    opt.SpritePalette = 0;
                    opt.LayerCPalette = 5;
                    opt.ColourModel = CobraColourModel.Formula;
                    opt.ColourOrder = CobraColourOrder.BlueGreenRed;
                    opt.PlaneOrder = CobraPlaneOrder.Natural;
                    opt.PaletteRule = PaletteRule.Zero;
                    opt.LayerCGate = CobraLayerCGate.Always;
                    break;
                case "alt": opt.ColourOrder = CobraColourOrder.RedGreenBlue; break;
                case "bgr": opt.ColourOrder = CobraColourOrder.BlueGreenRed; break;
                case "gbr": opt.ColourOrder = CobraColourOrder.GreenBlueRed; break;
                case "grb": opt.ColourOrder = CobraColourOrder.GreenRedBlue; break;
                case "brg": opt.ColourOrder = CobraColourOrder.BlueRedGreen; break;
                case "rgb": opt.ColourOrder = CobraColourOrder.RedGreenBlue; break;
                case "rbg": opt.ColourOrder = CobraColourOrder.RedBlueGreen; break;
            }
            switch (Environment.GetEnvironmentVariable("ACE_COBRA_PLANES")?.ToLowerInvariant())
            {
                case "natural": opt.PlaneOrder = CobraPlaneOrder.Natural; break;
                case "swapped": opt.PlaneOrder = CobraPlaneOrder.Swapped01; break;
            }
            // Only 0 to 7 is taken; anything else, or an unset variable, leaves the sprite palette
            // as it is.
            if (int.TryParse(Environment.GetEnvironmentVariable("ACE_COBRA_SPRITE_PALETTE"), out int sp) && sp >= 0 && sp <= 7)
            {
                opt.SpritePalette = sp;
            }
            switch (Environment.GetEnvironmentVariable("ACE_COBRA_LAYERC_GATE")?.ToLowerInvariant())
            {
                // The 'cockpit' and 'always' choices survive as A/B alternatives.
                case "always": opt.LayerCGate = CobraLayerCGate.Always; break;
                case "cockpit": opt.LayerCGate = CobraLayerCGate.CockpitAttribute; break;
            }
            if (o.SpriteOffset != null)
            {
                // Expects "dx,dy" with invariant-culture integers, for example "-2,3".
                string[] p = o.SpriteOffset.Split(',');
                opt.SpriteDx = int.Parse(p[0], CultureInfo.InvariantCulture);
                opt.SpriteDy = int.Parse(p[1], CultureInfo.InvariantCulture);
            }
            return opt;
        }

        private int RunCore()
        {
            Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");
            string framePath = Path.GetFullPath(_o.FrameFilePath);
            if (!File.Exists(framePath))
            {
                Console.Error.WriteLine("Frame file not found: " + framePath);
                // Exit code 3 for missing media, as for a ROM set failure.
                return 3;
            }
            string sdlDir = _o.SdlDirectory != null ? Path.GetFullPath(_o.SdlDirectory) : null;

            // Everything that can be wrong with the command is settled before any device or ROM
            // exists, so failures say so directly instead of surfacing mid-run.
            InjectSchedule injections;
            try { injections = InjectSchedule.Parse(_o.Inject); }
            catch (FormatException fex)
            {
                Console.Error.WriteLine("--inject: " + fex.Message);
                // Exit code 2 for a malformed --inject, before any ROM or device is loaded.
                return 2;
            }
            CobraRoms roms = RoadBlasterGame.LoadRoms(Path.GetFullPath(_o.RomsPath));
            Log("ROM set 'roadblaster' (Road Blaster) loaded (all "
                + RoadBlasterGame.Definition.Regions.Sum(r => r.Files.Count) + " files, checksums match)");

            FrameFile frames = FrameFile.Load(framePath);
            var location = DiscLocation.Locate(framePath, frames, null);
            if (!File.Exists(location.VideoPath))
            {
                Console.Error.WriteLine("Video file not found: " + location.VideoPath);
                return 3;
            }
            Log("disc video: " + Path.GetFileName(location.VideoPath) + " (frame file says first disc frame "
                + location.StartFrame + ")" + (location.IndexPath == null ? " (no index file: scanning the video)" : "")
                + (location.AudioPath == null ? "; no audio file" : "; audio " + Path.GetFileName(location.AudioPath)));

            // The frame number table is a derived view of the disc, cached for the next run.
            // Without --write it goes under the local application data folder instead of below
            // the media directory, since that may not be writable.
            string cacheDir = _o.WriteDirectory != null
                ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ace", "index-cache");
            // The index cache directory is chosen above, before the disc is opened.
            IFrameSource frameSource = DiscOpener.Open(location.VideoPath, location.IndexPath, cacheDir, Log);
            // The video rate comes from the file unless --fps overrides it.
            if (_o.Fps != null)
            {
                Rational measured = frameSource.Info.FrameRate;
                Rational overridden = DiscOpener.ParseRate(_o.Fps);
                Log($"frame rate overridden: {measured} -> {overridden}");
                frameSource = new RateOverrideSource(frameSource, overridden);
            }
            // Read after the optional rate override, so the frame map, the fps log and the aspect
            // all see the overridden rate.
            VideoInfo info = frameSource.Info;

            CobraOptions boardOption = BuildBoardOptions(_o);
            FrameMap frameMap = FrameMap.ForRoadBlaster(info, _o.FrameOffset, _o.FrameScale, out string mapWarning);
            Log(string.Create(CultureInfo.InvariantCulture,
                $"frame mapping: picture = round((disc - {frameMap.Offset}) x {frameMap.Scale}) [{frameMap.Profile}]"));
            if (mapWarning != null) Log("WARNING: " + mapWarning);

            double fps = (double)info.FrameRate.Num / info.FrameRate.Den;
            double aspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
            Log($"video {info.Width}x{info.Height} {fps:0.###} fps, {info.FrameCount} frames, aspect {aspect:0.###}");

            // The overlay: the same 256x240 board picture scaled; screenshots use the same
            // video-pixel-to-overlay-pixel ratio so they compose without resampling.
            int scale = _o.OverlayWidth > 0 ? Math.Max(1, _o.OverlayWidth / 256) : 3;
            int overlayW = 256 * scale;
            int overlayH = 240 * scale;
            int windowWidth, windowHeight;
            if (_o.WindowWidth > 0) { windowWidth = _o.WindowWidth; windowHeight = _o.WindowHeight; }
            else
            {
                // The default window is 720 pixels high times --window-scale, never under 120,
                // with the width taken from the disc aspect. For example, 4:3 gives 960x720.
                windowHeight = Math.Max(120, (int)Math.Round(720 * (_o.WindowScaleGiven ? _o.WindowScale : 1.0)));
                windowWidth = (int)Math.Round(windowHeight * aspect);
            }
            // The disc picture plays on a free-running clock, like a real player.
            var player = new DiscVideoPlayer(frameSource, null, 8, true);

            // The display may load SDL3 (from --sdl, or the Windows search order); every SDL3
            // call is made from this thread.
            IDisplay display = PlatformFactory.CreateDisplay(new DisplayOptions
            {
                Title = "ACE - Road Blaster",
                WindowWidth = windowWidth,
                WindowHeight = windowHeight,
                Fullscreen = _o.Fullscreen,
                ShowCursor = _o.ShowCursor,
                VSync = _o.VSync,
                DisplayAspect = aspect,
                OverlayWidth = overlayW,
                OverlayHeight = overlayH,
                NativeLibraryDirectory = sdlDir,
            });
            try
            {
                Log("SDL3: " + PlatformLibrary.LoadedFrom);

                // No working audio device means a silent run, with a note.  Without a device,
                // or with a missing or broken disc audio file, there is no disc audio feed.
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
                        string wavTap = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                        if (!string.IsNullOrEmpty(wavTap))
                        {
                            audioOut = new WavTapAudioOut(audioOut, wavTap);
                        }
                    }
                    catch (PlatformException aex)
                    {
                        Log("WARNING: no audio device (" + aex.Message + "); running silent");
                    }
                }
                DiscAudio discAudio = null;
                // Disc audio is only opened when there is an output to play it.
                if (location.AudioPath != null && audioOut != null)
                {
                    try { discAudio = DiscAudio.Open(location.AudioPath, 48000); }
                    catch (Exception aex) when (aex is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
                    {
                        Log("WARNING: disc audio not available: " + aex.Message);
                    }
                }
                var mixer = new SoundMixer(48000, 16);

                // The disc service plays the disc picture and audio for the player model.
                var disc = new DiscService(player, discAudio, 0, location.BasePath, 48000,
                    _o.AudioOffsetMs / 1000.0, Log);
                try
                {
                    // The disc's stereo track is folded to mono unless --disc-stereo is given.
                    disc.Feeder.FoldToMono = !_o.DiscStereo;
                    disc.Feeder.FoldGainDb = _o.FoldGainDb;

                    var transport = new DiscServiceTransport(disc, frameMap);
                    var board = new CobraBoard(roms, transport, boardOption)
                    {
                        AyVolume = (float)_o.AyVolume,
                    };
                    // Opt-in for an A/B comparison.
                    if (_o.SpriteSwapped) board.Video.SpriteBlocksSwapped = true;
                    // The field period is Num/Den seconds, shown in milliseconds.
                    Log($"board: two 6502 at {boardOption.MainClockHz / 1e6:0.###} / {boardOption.SoundClockHz / 1e6:0.###} MHz, "
                        + $"field every {(double)boardOption.FieldPeriodNum / boardOption.FieldPeriodDen * 1000:0.###} ms, "
                        + $"DIP 1002 {board.Dip1002:X2}, 1001 {board.Dip1001:X1}, serial {boardOption.BaudRate} baud, "
                        + $"2 x AY at {boardOption.AyClockHz / 1e6:0.###} MHz, sound NMI {boardOption.SoundNmiHz:0.#} Hz, "
                        + $"palette rule {boardOption.PaletteRule}");
                    Ldp1000Timing tm = boardOption.Timing;
                    Log(tm.FixedSeconds is double fixedSeconds
                        ? string.Create(CultureInfo.InvariantCulture, $"player: every search takes {fixedSeconds * 1000:0} ms")
                        : string.Create(CultureInfo.InvariantCulture,
                            $"player: search = max({tm.MinSeekSeconds * 1000:0} ms, {tm.SearchLatencySeconds * 1000:0} ms + distance / {tm.SeekFramesPerMs:0.##} frames per ms)"));

                    // Optional per-frame dump through the logging pipeline.
                    var trace = _o.Verbose ? new RoadBlasterTrace(Log) : null;

                    // The board's mono sound is added to both channels of the disc feed; the
                    // buffer grows on demand.
                    short[] monoBuf = new short[4096];
                    mixer.ExtraSource = stereo =>
                    {
                        // The stereo span holds interleaved L,R pairs, so 8 shorts are 4 frames.
                        // An odd trailing short is left unmixed.
                        int frames = stereo.Length / 2;
                        if (frames == 0) return;
                        // The buffer is only ever replaced by a larger one. Because the lambda
                        // captures the variable, the new array is kept for later calls.
                        if (monoBuf.Length < frames) monoBuf = new short[frames];
                        var mono = monoBuf.AsSpan(0, frames);
                        board.RenderAudio(mono, 48000);
                        for (int i = 0; i < frames; i++)
                        {
                            // Sums are formed in int and then clamped, so loud passages saturate
                            // instead of wrapping. For example, 30000 + 5000 = 35000 is stored as
                            // 32767, where a plain cast would give -30536.
                            int l = stereo[2 * i] + mono[i];
                            int r = stereo[2 * i + 1] + mono[i];
                            stereo[2 * i] = (short)Math.Clamp(l, short.MinValue, short.MaxValue);
                            stereo[2 * i + 1] = (short)Math.Clamp(r, short.MinValue, short.MaxValue);
                        }
                    };

                    AudioPump pump = null;
                    // With no audio output there is no pump, and the status and summary lines
                    // leave out the audio figures.
                    if (audioOut != null)
                    {
                        pump = new AudioPump(audioOut, disc.Feeder, mixer, 0.08);
                        pump.Start();
                    }

                    // The player's searches, clips and commands go to the log.
                    board.Player.SearchStarted += frame =>
                        Log($"player: search {frame} started");
                    // Start and end are in picoseconds, so dividing by 1e9 gives milliseconds.
                    board.Player.SearchFinished += r =>
                        Log($"player: search {r.Frame} {(r.Success ? "done" : "FAILED")}, {(board.Player.SearchEndPs - board.Player.SearchStartPs) / 1e9:0} ms modelled");
                    board.Player.ClipFinished += f =>
                        Log($"player: clip finished at stop frame {f}");
                    board.Player.CommandReceived += command =>
                    {
                        // Play and stop commands always print; the rest print under --verbose,
                        // frame requests never.
                        if (command.StartsWith("play", StringComparison.Ordinal)
                            || command.StartsWith("stop", StringComparison.Ordinal))
                            Log($"player: {command}");
                        else if (_o.Verbose && command != "frame request")
                            Log("player: command " + command);
                    };
                    board.SoundCommandSent += (t, cmd) =>
                    {
                        if (_o.Verbose) Log($"sound command {cmd}");
                    };

                    // The menu's input binding: arcade keys are forwarded as presses and
                    // releases; gamepad buttons arrive through the same calls.
                    var bindings = _o.ResolvedBindings
                        ?? BindingTable.Default("roadblaster", 80);
                    void OnArcadeDown(int code) => OnArcade(board, code, true);
                    void OnArcadeUp(int code) => OnArcade(board, code, false);
                    var mapper = new InputMapper(OnArcadeDown, OnArcadeUp, bindings,
                        Log);
                    var front = new InputFront(bindings, mapper, Log, null);
                    var menuLayer = new MenuLayer(front.Menu, _o.TtfDirectory, _o.SdlDirectory,
                        _o.UiFont);
                    // Audio entries in the menu depend on whether an output device exists.
                    front.Menu.Configure(audioOut != null, true, true);
                    // The DIP switches the board answers to, behind the menu's confirmation.
                    var dips = DipMenuSession.Attach("roadblaster", _o, front.Menu,
                        bytes => board.SetDip((byte)(board.ServiceMode ? bytes[0] & 0x7F : bytes[0]), bytes[1]), Log);
                    SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen,
                        v => { if (audioOut != null) audioOut.Volume = (float)v; });
                    foreach (var gp in display.Input.Gamepads) Log("gamepad: " + gp.Item2);

                    // The disc picture is withheld whenever search blanking says there is no
                    // picture to give.
                    var BlankingFrame = new byte[info.Width * info.Height];
                    // Luma 16 is video-range black; 128 in both chroma planes is neutral, so the
                    // blank shows as black.
                    Array.Fill(BlankingFrame, (byte)16);   // YUV black
                    // 4:2:0 chroma planes: half width and half height, neutral grey.
                    int chromaW = (info.Width + 1) / 2, chromaH = (info.Height + 1) / 2;
                    var NeutralChroma = new byte[chromaW * chromaH];
                    Array.Fill(NeutralChroma, (byte)128);
                    var clock = MonotonicClock.Instance;
                    long start = clock.Ticks;
                    var gate = new PauseGate();
                    bool paused = false, wasMenu = false;
                    long lastShown = -1;
                    bool squelchPresented = false;
                    long lagResets = 0;     // catch-up limit hits so far
                    long lastOverlayVer = -1, overlayUpdates = 0;
                    bool dirty = true;
                    long lastPresent = 0;
                    bool quit = false;
                    double nextShot = _o.ScreenshotDirectory != null ? _o.ScreenshotEverySeconds : double.MaxValue;
                    byte[] shotBuffer = null;
                    if (_o.ScreenshotDirectory != null) Directory.CreateDirectory(_o.ScreenshotDirectory);
                    double nextStatus = 10.0;
                    int shotCount = 0;
                    long hostStalls = 0;        // the loop was not scheduled for over a fifteenth second
                    long longIterations = 0;    // long loop iterations
                    long firstDiscPs = -1;      // start of the disc's run
                    // Set once, at the first search or first play (see the CommandReceived handler
                    // below). FastBoot reads it through the last delegate.
                    board.Player.SearchStarted += _ => { if (firstDiscPs < 0) firstDiscPs = board.NowPs; };
                    board.Player.CommandReceived += command =>
                    {
                        if (firstDiscPs < 0 && command.StartsWith("play", StringComparison.Ordinal))
                            firstDiscPs = board.NowPs;
                    };
                    // Start-up fast-forward: until the first disc search or play the machine runs
                    // faster than real time, without picture and sound.
                    FastBoot boot = new FastBoot(
                        () => board.NowPs,
                        ps => board.RunUntil(ps),
                        () => board.Player.SearchCount > 0 ? "first search"
                            : board.Player.PlayCount > 0 ? "first PLAY" : null,
                        _o.BootSpeed ?? 24.0,
                        20.0,
                        () => firstDiscPs);
                    long lastTick = start;
                    // While fast, the AY sound is muted and disc feeder channels 1 and 2 are off.
                    // ResumeRealTime restores all three.
                    if (boot.Fast)
                    {
                        board.AyVolume = 0f;
                        disc.Feeder.SetChannel(1, false);
                        disc.Feeder.SetChannel(2, false);
                        Log($"start-up of the program runs {(_o.BootSpeed ?? 24.0):0.##} times faster than real time (black and silent) until its first search; --no-fast-boot for real time");
                    }
                    long allocStart = GC.GetTotalAllocatedBytes(false);
                    bool firstPictureLogged = false;
                    long lastLoopEnd = 0;

                    // Ends the start-up fast-forward: sound and board picture come back.
                    void ResumeRealTime()
                    {
                        board.AyVolume = (float)_o.AyVolume;
                        disc.Feeder.SetChannel(1, true);
                        disc.Feeder.SetChannel(2, true);
                        // The overlay was not rendered during the fast-forward. Resetting the
                        // version forces one render even if the board's video version has not
                        // moved since.
                        lastOverlayVer = -1;
                        // NowPs / 1e12 gives program seconds.
                        Log($"start-up over ({boot.EndReason}): {board.NowPs / 1e12:0.0} s of program time ran in {boot.FastWallSeconds:0.0} s");
                    }

                    // Handles one host event; true when it asks to quit.
                    bool HandleEvent(in PlatformEvent e)
                    {
                        // Key events mark the frame dirty so that menu and input feedback are
                        // presented without waiting for the idle present.
                        if (e.Kind == PlatformEventKind.KeyDown || e.Kind == PlatformEventKind.KeyUp) dirty = true;
                        switch (front.Process(in e))
                        {
                            case FrontAction.Quit:
                                return true;
                            case FrontAction.Restart:
                                // Confirmed DIP switches take effect on the restarted board.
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
                        long now = clock.Ticks;
                        // The gap runs from the end of the last iteration to now. A gap over 1/15
                        // s (about 67 ms) counts as a stall. On the first iteration lastLoopEnd is 0,
                        // so there is no check.
                        if (lastLoopEnd != 0 && now - lastLoopEnd > clock.TicksPerSecond / 15)
                        {
                            hostStalls++;
                            Log($"loop was not scheduled for {clock.SecondsBetween(lastLoopEnd, now) * 1000:0} ms");
                        }
                        double t = clock.SecondsBetween(start, now);
                        if (_o.MaxSeconds > 0 && t >= _o.MaxSeconds) { Log("--max-seconds reached"); break; }

                        while (display.TryPollEvent(out PlatformEvent e))
                        {
                            // Quit only marks the flag, so the remaining events still reach the
                            // front end. The loop leaves after front.Update.
                            if (HandleEvent(in e)) quit = true;
                        }
                        // Replayed host input crosses the same injection boundary as a live event.
                        while (injections.TryTake(t, out InjectEvent ev))
                        {
                            var pe = ev.ToPlatformEvent();
                            // A negative pad button marks a keyboard injection.
                            Log($"inject: {(ev.PadButton < 0 ? $"key {ev.Scancode}" : $"pad button {ev.PadButton}")} {(ev.Down ? "down" : "up")}");
                            if (HandleEvent(in pe)) quit = true;
                        }
                        front.Update();
                        if (quit) break;

                        // Set by the pause key in OnArcade during event handling above, and
                        // consumed here once per iteration.
                        if (_pauseToggle) { _pauseToggle = false; gate.ToggleUser(); }
                        // True only when the paused state changed. The disc service is told so
                        // that disc playback pauses with the machine.
                        if (gate.Update(front.MenuOpen, now))
                        {
                            paused = gate.Paused;
                            disc.SetHostPaused(paused);
                            Log(front.MenuOpen ? "paused (menu)" : paused ? "paused" : "resumed");
                        }
                        if (wasMenu != front.MenuOpen)
                        {
                            wasMenu = front.MenuOpen;
                            // During the boot fast-forward the music stays muted exactly like the SFX.
                            board.AyVolume = wasMenu || boot.Fast ? 0f : (float)_o.AyVolume;
                        }

                        // Advance the machine by the elapsed host time.
                        long eventsDone = clock.Ticks;
                        double dt = clock.SecondsBetween(lastTick, now);
                        lastTick = now;
                        if (!paused)
                        {
                            // Machine target time in picoseconds is wall time since the start
                            // minus all time spent paused, so the board does not race to catch up
                            // after a resume. For example, 10 s since the start with 2 s paused
                            // gives 8e12 ps. The paused-ticks product is divided by TicksPerSecond
                            // only after multiplying by 1e12, which keeps sub-second pauses from
                            // truncating to zero.
                            long hostPs = (long)(clock.SecondsBetween(start, now) * 1e12) - (long)(gate.PausedTicks * 1e12 / clock.TicksPerSecond);
                            if (boot.Step(dt, hostPs)) ResumeRealTime();
                            // Copies the catch-up limit count for the run summary.
                            lagResets = boot.LagResets;
                            // The trace reads the board before disc.Update and the picture steps
                            // below change it.
                            trace?.Update(board);   // before the picture changes under us
                        }
                        disc.Update();
                        // Drained and discarded so that frames do not pile up.
                        while (disc.TryTakeFrame(out _)) { }  // the game's frame requests are answered by the disc service
                        // Search blanking: while the player is positioning, no real picture is
                        // playing, so the disc layer is withheld.  During the start-up
                        // fast-forward the window stays dark as well.
                        bool squelched = boot.Fast || (!_o.NoSquelch && board.Player.VideoSquelched);
                        // The display is only touched on squelch transitions: one blank picture
                        // when blanking starts. When it ends, lastShown is reset so the next disc
                        // frame is submitted even if its number equals the last one shown before
                        // blanking.
                        if (squelched != squelchPresented)
                        {
                            squelchPresented = squelched;
                            // One blank picture when the squelch starts, the disc again when it ends.
                            if (squelched)
                            {
                                display.SubmitI420(info.Width, info.Height, BlankingFrame,
                                    info.Width, NeutralChroma, chromaW, NeutralChroma, chromaW);
                                dirty = true;
                            }
                            else { lastShown = -1; }
                        }
                        long tModel = clock.Ticks;

                        // The disc frame is presented against the clock, like a real player;
                        // while the disc stalls the last picture simply remains.
                        if (!squelched && player.TryGetCurrentFrame(out VideoFrame cur))
                        {
                            if (cur.Number != lastShown)
                            {
                                display.SubmitI420(cur.Width, cur.Height,
                                    cur.Y, cur.YStride, cur.U, cur.UStride, cur.V, cur.VStride);
                                lastShown = cur.Number;
                                if (!firstPictureLogged)
                                {
                                    firstPictureLogged = true;
                                    Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms after the process start (disc picture {cur.Number})");
                                }
                                dirty = true;
                            }
                            // Every frame taken from the player is disposed, whether shown or not.
                            cur.Dispose();
                        }
                        // No board picture is composited while the machine runs at the start-up speed.
                        if (!boot.Fast && board.Video.Version != lastOverlayVer)
                        {
                            lastOverlayVer = board.Video.Version;
                            RenderOverlay(board, display.Overlay, scale);
                            overlayUpdates++;
                            dirty = true;
                        }
                        long tPicture = clock.Ticks;

                        // Screenshot action: window-sized compose of disc plus overlay.
                        if (t >= nextShot)
                        {
                            // The next time is advanced from the schedule rather than from t, so
                            // shots stay on a fixed grid. A late iteration takes at most one shot.
                            // Without a screenshot directory, nextShot is double.MaxValue and this
                            // never fires.
                            nextShot += _o.ScreenshotEverySeconds;
                            SaveScreenshot(player, display, info, aspect, squelched, ref shotBuffer, t, ++shotCount, board);
                            if (front.MenuOpen)
                                menuLayer.SaveShot(_o.ScreenshotDirectory, shotCount, t);
                        }
                        long tShot = clock.Ticks;

                        // The menu surface when it changed, then the presentation at most
                        // every quarter second when nothing changed (keeps the fullscreen
                        // mode alive without burning CPU).
                        if (menuLayer.Sync(display)) dirty = true;
                        // Presents at once when something changed, and at least every quarter
                        // second otherwise.
                        if (dirty || now - lastPresent > clock.TicksPerSecond / 4)
                        {
                            display.Present();
                            lastPresent = now;
                            dirty = false;
                        }

                        if (_o.Verbose && t >= nextStatus)
                        {
                            nextStatus += 10.0;
                            Log($"status: disc frame {board.Player.FrameNumber}, fields {board.Fields}, late {player.LateFrames}, skipped {player.SkippedFrames}, overlay renders {overlayUpdates}"
                                + (pump != null ? $", audio underruns {pump.Underruns}, resyncs {disc.Feeder.Resyncs}" : ""));
                        }

                        long tEnd = clock.Ticks;
                        // An iteration over 1/15 s is logged with its time split into phases,
                        // using the timestamps taken along the way.
                        if (tEnd - now > clock.TicksPerSecond / 15)
                        {
                            longIterations++;
                            Log($"long loop iteration {clock.SecondsBetween(now, tEnd) * 1000:0} ms: "
                                + $"events {clock.SecondsBetween(now, eventsDone) * 1000:0}, machine {clock.SecondsBetween(eventsDone, tModel) * 1000:0}, "
                                + $"picture {clock.SecondsBetween(tModel, tPicture) * 1000:0}, "
                                + $"screenshot {clock.SecondsBetween(tPicture, tShot) * 1000:0}, present {clock.SecondsBetween(tShot, tEnd) * 1000:0}");
                        }
                        lastLoopEnd = clock.Ticks;
                        // With the 1 ms timer period set in Run, this sleep stays close to 1 ms on
                        // Windows.
                        Thread.Sleep(1);            // back off between host polls
                    }

                    double runSeconds = clock.SecondsBetween(start, clock.Ticks);
                    Log("shutting down");

                    // Managed allocation rate, for example 600 MB over 60 s gives 10.00 MB/s. A
                    // zero run time prints 0.
                    double allocMBps = runSeconds > 0 ? (GC.GetTotalAllocatedBytes(false) - allocStart) / (1024.0 * 1024.0) / runSeconds : 0;
                    // This is process CPU time over all threads, including the time before the
                    // loop, so it can exceed 100 %.
                    double cpuPct = runSeconds > 0 ? Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / runSeconds * 100 : 0;

                    // ---- run results ----
                    if (player.DecoderError != null) Log("video decoder error: " + player.DecoderError.Message);
                    if (pump?.Error != null) Log("audio thread error: " + pump.Error.Message);
                    var cult = CultureInfo.InvariantCulture;
                    Log("---- run summary ----");
                    Log(string.Create(cult, $"ran {runSeconds:0.0} s; machine time {board.NowPs / 1e12:0.0} s, {board.Main.Cycles} main + {board.Sound.Cycles} sound 6502 cycles, {board.Fields} fields, catch-up limit hit {lagResets}x"));
                    Log(string.Create(cult, $"player: {board.Player.SearchCount} searches ({board.Player.FailedSearchCount} failed), {board.Player.PlayCount} play, {board.Player.ClipsFinished} clips finished, {board.Player.FrameRequests} frame requests, {board.Player.SetupBytes} set-up bytes, {board.Player.ErrorReplies} error replies; "
                             + $"serial: {board.Acia.BytesTransmitted} sent, {board.Acia.BytesReceived} received, {board.Acia.Overruns} overruns; unmapped board accesses {board.UnmappedAccesses} (sound CPU {board.SoundUnmappedAccesses}); "
                             + $"jammed {board.Cpu.Jammed}/{board.SoundCpu.Jammed}"));
                    Log(string.Create(cult, $"sound: {board.SoundCommands} commands, {board.AyWrites} chip register writes; picture: late {player.LateFrames}, skipped {player.SkippedFrames}; overlay renders {overlayUpdates}"));
                    if (pump != null)
                        Log(string.Create(cult, $"audio: underruns {pump.Underruns}, chunks {pump.Chunks}, smallest queue {pump.MinQueuedSeconds * 1000:0} ms, re-syncs {disc.Feeder.Resyncs}, largest drift {disc.Feeder.MaxDriftSeconds * 1000:0} ms, peak {pump.Peak * 100.0 / 0x8000:0} %"));
                    Log(string.Create(cult, $"cpu: {cpuPct:0.0} % of one core; managed allocation {allocMBps:0.00} MB/s; long loop iterations {longIterations}, scheduler stalls {hostStalls}"));

                    // The pump is stopped before the output it writes to is disposed.
                    pump?.Dispose();
                    audioOut?.Dispose();
                    return 0;
                }
                finally
                {
                    // The disc service is released on every exit from the loop, including
                    // exceptions.
                    disc?.Dispose();
                }
            }
            finally
            {
                display?.Dispose();
            }
        }

        /// <summary>Renders the board's video over its own picture frame into the overlay.</summary>
        private static void RenderOverlay(CobraBoard board, IOverlayCanvas canvas, int scale)
        {
            board.Video.RenderRgba(canvas.Pixels, scale);
            canvas.MarkDirty();
        }

        /// <summary>An arcade key from the menu's input binding.  Turbo drives its own input and,
        /// unless the turbo input is set to "own", the gas input as well.</summary>
        private void OnArcade(CobraBoard board, int code, bool down)
        {
            switch (code)
            {
                case 0: board.SetInput(CobraInput.Up, down); break;                 // up
                case 2: board.SetInput(CobraInput.Down, down); break;               // down
                case 1: board.SetInput(CobraInput.Left, down); break;       // left
                case 3: board.SetInput(CobraInput.Right, down); break;      // right
                case 6:                                                             // gas
                    _gasKey = down;
                    // Gas is the OR of both stored key states. Releasing one key while the other
                    // is held keeps the gas input on. With --turbo-input "own", the turbo key
                    // never drives gas.
                    board.SetInput(CobraInput.Fire1, _gasKey || (_turboKey && _o.TurboInput != "own"));
                    break;
                case 21: board.SetInput(CobraInput.Missile, down); break;     // brake
                case 22:                                                            // turbo
                    _turboKey = down;
                    board.SetInput(CobraInput.Fire2, down);
                    // This is recomputed on every turbo change as well, so turbo released with gas
                    // still held leaves gas on.
                    board.SetInput(CobraInput.Fire1, _gasKey || (_turboKey && _o.TurboInput != "own"));
                    break;
                case 4: board.SetInput(CobraInput.Start1, down); break;             // start 1
                case 23: board.SetInput(CobraInput.Start2, down); break;            // start 2
                case 9: board.SetInput(CobraInput.Coin1, down); break;              // coin 1
                case 10: board.SetInput(CobraInput.Coin2, down); break;             // coin 2
                case 14:                                                            // service
                    // Only the key press toggles; the release does nothing.
                    if (!down) break;
                    bool on = board.ToggleServiceMode();
                    // The board restarts so that it comes up in the newly selected mode.
                    board.Reset();
                    Log((on ? "test mode ON (port 0x1002 bit 7 low)" : "test mode OFF")
                        + ": the board was restarted");
                    break;
                case 19:                                                            // pause
                    // Only the key press toggles the pause.
                    if (down) _pauseToggle = true;
                    break;
            }
        }

        /// <summary>Saves the window-sized composition of the current disc picture and the
        /// rendered board overlay, on the main thread.</summary>
        private void SaveScreenshot(DiscVideoPlayer player, IDisplay display, VideoInfo info,
            double aspect, bool squelched, ref byte[] buffer, double elapsed, int index, CobraBoard board)
        {
            IOverlayCanvas o = display.Overlay;
            int outH = info.Height;
            // The shot is as high as the video and as wide as the display aspect implies, for
            // example 480 x 4/3 = 640. The buffer is allocated on the first call and reused after
            // that.
            int outW = (int)Math.Round(outH * aspect);
            if (buffer == null) buffer = new byte[outW * outH * 3];

            VideoFrame current = null;
            try
            {
                // While blanking, no disc frame is taken, and the overlay is composed over an
                // empty picture.
                if (!squelched) player.TryGetCurrentFrame(out current);

                if (current != null)
                    Compositor.Compose(current.Y, current.U, current.V, current.Width, current.Height,
                        o.Pixels, o.Width, o.Height, outW, outH, buffer);
                else
                    Compositor.Compose(default, default, default, 0, 0,
                        o.Pixels, o.Width, o.Height, outW, outH, buffer);

                string file = Path.Combine(_o.ScreenshotDirectory,
                    string.Create(CultureInfo.InvariantCulture, $"shot_{index:000}_{elapsed:000.0}s.png"));
                File.WriteAllBytes(file, PngEncoder.Encode(outW, outH, buffer, 3));
                Log($"screenshot {Path.GetFileName(file)} (disc frame {board.Player.FrameNumber}, player {board.Player.State}, shown video frame {current?.Number.ToString() ?? "none"}, " +
                    $"reticle {board.Ram[0x68]},{board.Ram[0x69]}, {(squelched ? "search blanking" : "video")})");
            }
            finally
            {
                // The frame is released even when encoding or writing fails.
                current?.Dispose();
            }
        }
    }
}
