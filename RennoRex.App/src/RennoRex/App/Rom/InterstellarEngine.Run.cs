/*
 * Runs one play session of the laserdisc game and turns its outcome into a process exit code. Run
 * raises the system timer resolution, calls RunCore and maps the exceptions it expects to exit
 * codes. RunCore checks its inputs, loads the ROM set and the disc, and builds the display, the
 * optional audio output, the disc service, the board and the input front. It then runs a single
 * loop that polls real and injected events, steps the board through FastBoot, and shows either the
 * disc picture or black, with the overlay on top, before presenting the frame. The mixer callback
 * shares the bootMute, menuMute and limiter state with the loop through captured locals, and pause
 * requests from OnArcade reach the loop through _pauseToggle.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Disc;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.Boards.Interstellar;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Sound;
using RennoRex.Video;

namespace RennoRex.App.Rom;

public sealed partial class InterstellarEngine
{
    // ---- timer resolution
        // Thread.Sleep(1) in the main loop depends on the system timer resolution. The process
        // asks for 1 ms while it runs.
        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint ms);

        [DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint ms);
        /// <summary>
        /// Returns RunCore's own code on a normal run or an early failed check. A RomLoadException
        /// gives 3 and prints its load report. Exceptions that ExitCodes.IsExpected accepts get the
        /// code from ExitCodes.Classify. Any other exception propagates once the finally block has
        /// run.
        /// </summary>
        public int Run()
    {
        try
        {
            // Without winmm.dll the P/Invoke throws DllNotFoundException. That exception is
            // swallowed, so the run goes on at the default timer resolution.
            timeBeginPeriod(1);
        }
        catch (DllNotFoundException)
        {
        }

        try
        {
            return RunCore();
        }
        catch (RomLoadException ex)
        {
            // The report from the load result is printed instead of the exception message.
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
            try
            {
                // This undoes the 1 ms request made at the top of Run, whether RunCore returned or
                // threw, behind the same DllNotFoundException guard.
                timeEndPeriod(1);
            }
            catch (DllNotFoundException)
            {
            }
        }
    }

    /// <summary>
/// Translates the shared player options into those of the board (main Z80 clock, search
/// time). It also applies the two DIP bytes of the game's settings plan, if there is one.
/// </summary>
public static InterstellarOptions BuildBoardOptions(AppOptions o)
    {
        // The clock is only overridden when a CPU speed is given; otherwise the board's default
        // clock stays in place.
        InterstellarOptions options = new InterstellarOptions();
        if (o.CpuMHz.HasValue)
            options.CpuClockHz = (long)Math.Round(o.CpuMHz.Value * 1000000.0);
        // PlayerTiming.Fixed takes seconds, and the option is given in ms. A search value of 1200
        // gives 1.2 s, and the default of 900 ms gives 0.9 s.
        options.Timing = PlayerTiming.Fixed(o.SearchMs.HasValue ? o.SearchMs.Value / 1000.0 : 900.0 / 1000.0);
        // A null plan leaves the board's default DIP bytes untouched.
        DipPlan plan = GameSettings.Plan(o, "interstellar");
        if (plan != null)
        {
            // Effective[0] becomes DSW1 and Effective[1] becomes DSW2.
            options.Dsw1 = plan.Effective[0];
            options.Dsw2 = plan.Effective[1];
        }

        return options;
    }

    private int RunCore()
    {
        Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");
        // The path is made absolute so that relative paths resolve against the current directory.
        // The same full path is used for the existence check, FrameFile.Load and
        // DiscLocation.Locate.
        string framePath = Path.GetFullPath(_o.FrameFilePath);
        if (!File.Exists(framePath))
        {
            Console.Error.WriteLine("Frame file not found: " + framePath);
            // A missing frame file gets exit code 3, the same code Run gives for a ROM load
            // failure.
            return 3;
        }

        // When this is null, the native SDL library is looked up the default way.
        string sdlDirectory = _o.SdlDirectory != null ? Path.GetFullPath(_o.SdlDirectory) : null;
        InjectSchedule injectSchedule;
        try
        {
            // A malformed --inject value gives exit code 2 and stops the run before any ROM or
            // disc is loaded.
            injectSchedule = InjectSchedule.Parse(_o.Inject);
        }
        catch (FormatException ex)
        {
            Console.Error.WriteLine("--inject: " + ex.Message);
            return 2;
        }

        // LoadRoms can throw RomLoadException, which Run reports with exit code 3, so the log line
        // below is only reached after a successful load.
        InterstellarRoms roms = InterstellarGame.LoadRoms(Path.GetFullPath(_o.RomsPath));
        Log($"ROM set '{InterstellarGame.Definition.Name}' ({InterstellarGame.Title}) loaded (all {InterstellarGame.Definition.Regions.Sum(r => r.Files.Count)} files, checksums match)");

        FrameFile frameFile = FrameFile.Load(framePath);
        // The location is derived from both the frame file's path and its contents. It supplies
        // the video, index, audio and base paths and the first disc frame.
        DiscLocation location = DiscLocation.Locate(framePath, frameFile);
        if (!File.Exists(location.VideoPath))
        {
            Console.Error.WriteLine("Video file not found: " + location.VideoPath);
            return 3;
        }

        Log($"disc video: {Path.GetFileName(location.VideoPath)} (frame file says first disc frame {location.StartFrame})"
            + (location.IndexPath == null ? " (no index file: scanning the video)" : "")
            + (location.AudioPath == null ? "; no audio file" : $"; audio {Path.GetFileName(location.AudioPath)}"));
        // The index cache goes under the write directory when one is given, and under
        // LocalApplicationData/ace/index-cache otherwise.
        string cacheDirectory = _o.WriteDirectory != null
            ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace", "index-cache");
        // IndexPath may be null. In that case the log message above says the video is scanned
        // instead.
        IFrameSource source = DiscOpener.Open(location.VideoPath, location.IndexPath, cacheDirectory, Log);
        if (_o.Fps != null)
        {
            Rational requested = DiscOpener.ParseRate(_o.Fps);
            Log($"frame rate overridden: {source.Info.FrameRate} -> {requested}");
            // The wrapper makes every later reader, including info below, see the requested rate
            // instead of the file's own rate.
            source = new RateOverrideSource(source, requested);
        }

        VideoInfo info = source.Info;
        InterstellarOptions boardOptions = BuildBoardOptions(_o);
        string mappingNote;
        // The mapping sends a disc frame to a file frame as file = round((disc - Offset) x Scale).
        // With Offset 100 and Scale 1, disc frame 150 maps to file frame 50.
        FrameMap map = FrameMap.ForInterstellar(info, _o.FrameOffset, _o.FrameScale, out mappingNote);
        Log($"frame mapping: file = round((disc - {map.Offset}) x {map.Scale}) [{map.Profile}]; disc frames below {map.Offset} show picture 0");
        if (mappingNote != null)
            Log("WARNING: " + mappingNote);
        // The frame rate is a rational, so 30000/1001 gives about 29.97 fps.
        double fps = (double)info.FrameRate.Num / info.FrameRate.Den;
        double displayAspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {fps:0.###} fps, {info.FrameCount} frames, aspect {displayAspect:0.###}");

        // The overlay canvas is a whole multiple of 256x240. An overlay width of 1000 gives scale
        // 3 (a 768x720 canvas), anything below 512 gives scale 1, and the default is 3.
        int overlayScale = _o.OverlayWidth > 0 ? Math.Max(1, _o.OverlayWidth / 256) : 3;
        int canvasWidth = 256 * overlayScale;
        int canvasHeight = 240 * overlayScale;
        int windowWidth;
        int windowHeight;
        // An explicit window width takes the given height as it is, without the aspect
        // calculation.
        if (_o.WindowWidth > 0)
        {
            windowWidth = _o.WindowWidth;
            windowHeight = _o.WindowHeight;
        }
        else
        {
            double windowScale = _o.WindowScaleGiven ? _o.WindowScale : 1.0;
            // The height is 720 times the scale, but at least 120. With a scale of 1 and an aspect
            // of 4/3 the window is 960x720. A scale of 0.1 gives 72, which is raised to 120, for a
            // 160x120 window.
            windowHeight = Math.Max(120, (int)Math.Round(720 * windowScale));
            windowWidth = (int)Math.Round(windowHeight * displayAspect);
        }

        // The same player feeds the DiscService, the pictures shown in the loop and the
        // screenshots.
        DiscVideoPlayer player = new DiscVideoPlayer(source);
        using IDisplay display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - " + InterstellarGame.Title,
            WindowWidth = windowWidth,
            WindowHeight = windowHeight,
            Fullscreen = _o.Fullscreen,
            ShowCursor = _o.ShowCursor,
            VSync = _o.VSync,
            DisplayAspect = displayAspect,
            OverlayWidth = canvasWidth,
            OverlayHeight = canvasHeight,
            NativeLibraryDirectory = sdlDirectory
        });
        Log("SDL3: " + PlatformLibrary.LoadedFrom);
        IAudioOut audioOut = null;
        // Audio is optional. When the device cannot be opened, audioOut stays null, so there is no
        // pump, no disc audio and no live volume control.
        if (!_o.NoAudio)
            try
            {
                audioOut = PlatformFactory.CreateAudio(new AudioOptions
                {
                    SampleRate = 48000,
                    Channels = 2,
                    NativeLibraryDirectory = sdlDirectory,
                    StartPaused = false
                });
                // The volume is set on the device output before any WAV tap wraps it.
                audioOut.Volume = (float)_o.Volume;
                string tap = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                // When ACE_DEBUG_WAV is set and not empty, its value is passed to WavTapAudioOut,
                // which wraps the device output.
                if (!string.IsNullOrEmpty(tap))
                    audioOut = new WavTapAudioOut(audioOut, tap);
            }
            catch (PlatformException ex)
            {
                Log("WARNING: no audio device (" + ex.Message + "); running silent");
            }

        // The disc's own sound track. If the track is missing or cannot be read, the disc
        // stays silent.
        DiscAudio discAudio = null;
        // The disc track is only opened when there is an output to play it. Only the listed I/O
        // and format exceptions fall back to silence; any other exception propagates.
        if (location.AudioPath != null && audioOut != null)
            try
            {
                discAudio = DiscAudio.Open(location.AudioPath, 48000);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
                or IOException or UnauthorizedAccessException)
            {
                Log("WARNING: disc audio not available: " + ex.Message);
            }

        SoundMixer mixer = new SoundMixer(48000, 16);
        // A null discAudio is accepted here. The audio offset is converted from ms to seconds, so
        // 120 ms becomes 0.12.
        DiscService disc = new DiscService(player, discAudio, 0, location.BasePath, 48000, _o.AudioOffsetMs / 1000.0, Log);
        // The try ensures the disc service is disposed on every way out, including exceptions
        // thrown later in the setup.
        try
        {
            // The disc sound is folded to mono unless --disc-stereo asks for stereo.
            disc.Feeder.FoldToMono = !_o.DiscStereo;
            disc.Feeder.FoldGainDb = _o.FoldGainDb;
            // The transport is the board's only link to the disc, and it applies the frame mapping
            // built above.
            DiscServiceTransport transport = new DiscServiceTransport(disc, map);
            InterstellarBoard board = new InterstellarBoard(roms, transport, boardOptions);
            // The field period is a rational in seconds, so Num/Den x 1000 gives ms.
            Log($"board: Z80 {boardOptions.CpuClockHz / 1e6:0.###} MHz, field every {boardOptions.FieldPeriodNum / (double)boardOptions.FieldPeriodDen * 1000:0.###} ms, search {boardOptions.Timing.BaseSearchSeconds * 1000:0} ms");
            // These flags are read by the mixer callback below. Writing them from the loop mutes
            // or unmutes the PSGs.
            bool bootMute = false;
            bool menuMute = false;
            // Device 0 of the board's sound writes goes to psg and any other device index goes to
            // psg2.
            Sn76489 psg = new Sn76489(boardOptions.PsgClockHz, 15, 3);
            Sn76489 psg2 = new Sn76489(boardOptions.PsgClockHz, 15, 3);
            psg.MasterVolume = psg2.MasterVolume = (float)(4.0 * boardOptions.PsgVolume);
            // These scratch buffers hold 4096 frames and are only replaced when a chunk needs
            // more, so most chunks allocate nothing.
            float[] psgMono = new float[4096];
            float[] psgMono2 = new float[4096];
            // A peak limiter keeps the sum of the two PSGs below clipping when it is mixed
            // over the disc feed.
            float limiterGain = 1f;
            // This is the per-sample release step. It closes about 63% of the gap back to unity
            // gain in 0.12 s, which is 5760 samples at 48 kHz.
            float limiterRelease = (float)(1.0 - Math.Exp(-1.0 / (48000 * 0.12)));
            // The callback receives interleaved 16-bit stereo and adds the PSG sum equally to both
            // channels of the disc feed.
            mixer.ExtraSource = stereo =>
            {
                // Hand the board's PSG writes to the chips before rendering this chunk.
                // The writes are taken before the mute check, so the chips keep the board's latest
                // register state while muted and play it as soon as the mute lifts.
                foreach ((long _, int device, byte value) in board.TakeSoundWrites())
                    (device == 0 ? psg : psg2).Write(value);
                // Each frame is one left/right pair. The register writes are taken before this
                // point, so an empty or muted chunk still drains them.
                int frames = stereo.Length / 2;
                if (frames == 0 || bootMute || menuMute)
                    return;
                // Both buffers are grown together, because each chip renders exactly frames
                // samples.
                if (psgMono.Length < frames)
                {
                    psgMono = new float[frames];
                    psgMono2 = new float[frames];
                }

                Span<float> psgMonoSpan = psgMono.AsSpan(0, frames);
                Span<float> psg2MonoSpan = psgMono2.AsSpan(0, frames);
                psg.Render(psgMonoSpan, 48000);
                psg2.Render(psg2MonoSpan, 48000);
                for (int i = 0; i < frames; i++)
                {
                    // The two chips are averaged so that their sum stays in the same range as a
                    // single chip.
                    float mono = (psgMonoSpan[i] + psg2MonoSpan[i]) * 0.5f;
                    float peak = Math.Abs(mono);
                    // The attack is instant and the release is slow. A peak of 1.1 drops the gain
                    // to 0.5 at once, and the gain then creeps back toward 1 by the release step
                    // on each quieter sample.
                    float target = peak > 0.55f ? 0.55f / peak : 1f;
                    if (target < limiterGain)
                        limiterGain = target;
                    else
                        limiterGain += (1f - limiterGain) * limiterRelease;
                    // Tanh soft-clips the limited signal. A limited peak of 0.55 becomes about
                    // 0.50, which adds about 16400 to the 16-bit sample.
                    int add = (int)(Math.Tanh(mono * limiterGain) * 32767.0);
                    // The clamp keeps the sum with the disc sample from wrapping around the short
                    // range.
                    stereo[2 * i] = (short)Math.Clamp(stereo[2 * i] + add, short.MinValue, short.MaxValue);
                    stereo[2 * i + 1] = (short)Math.Clamp(stereo[2 * i + 1] + add, short.MinValue, short.MaxValue);
                }
            };
            AudioPump pump = null;
            // The pump exists only with an audio device, and it drives both the disc feeder and
            // the mixer.
            if (audioOut != null)
            {
                pump = new AudioPump(audioOut, disc.Feeder, mixer);
                pump.Start();
            }

            // The search start and end times are in picoseconds, so dividing by 1e9 gives ms.
            board.Player.SearchFinished += r => Log($"player: search {r.Frame} {(r.Success ? "done" : "FAILED")}, {(board.Player.SearchEndPs - board.Player.SearchStartPs) / 1e9:0} ms modelled");
            board.Player.CommandReceived += c =>
            {
                if (c.Kind == LdpCommandKind.Play)
                    Log($"player: PLAY");
            };
            if (_o.Verbose)
                board.PlayerBus.CodeTaken += c => Log($"player: code {c:X2} (disc frame {board.Player.CurrentFrame})");
            // The default binding table is only used when no bindings were resolved from the
            // options.
            BindingTable table = _o.ResolvedBindings ?? BindingTable.Default("interstellar", 80);
            // These local functions bind the board, so the mapper's callbacks carry only the code
            // and the press state.
            void ArcadeDown(int code) => OnArcade(board, code, true);
            void ArcadeUp(int code) => OnArcade(board, code, false);
            InputMapper mapper = new InputMapper(ArcadeDown, ArcadeUp, table, Log);
            InputFront front = new InputFront(table, mapper, Log);
            MenuLayer menuLayer = new MenuLayer(front.Menu, _o.TtfDirectory, _o.SdlDirectory, _o.UiFont);
            front.Menu.Configure(audioOut != null, true, true);
            // The volume callback only reaches the device when there is one; otherwise the change
            // has no effect on sound.
            SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen, v => { if (audioOut != null) audioOut.Volume = (float)v; });
            // The settings menu's two DIP banks are written straight into the board's options.
            DipMenuSession dips = DipMenuSession.Attach("interstellar", _o, front.Menu,
                bytes =>
                {
                    // The callback receives the two DIP bytes in bank order, DSW1 first and DSW2
                    // second.
                    board.Options.Dsw1 = bytes[0];
                    board.Options.Dsw2 = bytes[1];
                }, Log);
            // The gamepad names are only logged here; input itself goes through the display's
            // event queue.
            foreach ((uint, string name) pad in display.Input.Gamepads)
                Log("gamepad: " + pad.name);

            int width = info.Width;
            int height = info.Height;
            // These planes make a black I420 picture at the video size. Luma 16 is video-range
            // black and chroma 128 is neutral.
            byte[] blackY = new byte[width * height];
            Array.Fill(blackY, (byte)16);
            // The chroma planes are half size, rounded up, so a width of 721 gives 361.
            int chromaWidth = (width + 1) / 2;
            int chromaHeight = (height + 1) / 2;
            byte[] neutralC = new byte[chromaWidth * chromaHeight];
            Array.Fill(neutralC, (byte)128);

            IClock clock = MonotonicClock.Instance;
            long start = clock.Ticks;
            PauseGate pause = new PauseGate();
            bool lastPaused = false;
            int shownDiscFrame = -1;
            bool squelch = false;
            long prevPresentTicks = 0;        // previous Present()
            long prevIterDoneTicks = 0;       // end of the previous loop iteration
            long stalls = 0, longIterations = 0, resets = 0;
            long overlayVersion = -1;
            long overlayRenders = 0;
            long overlayTick = 0;
            bool dirty = true;
            bool quit = false;
            // A value of double.MaxValue means the screenshot time is never reached.
            double nextShot = _o.ScreenshotDirectory != null ? _o.ScreenshotEverySeconds : double.MaxValue;
            byte[] shotBuffer = null;
            if (_o.ScreenshotDirectory != null)
                Directory.CreateDirectory(_o.ScreenshotDirectory);
            // The first status line is due after 10 s of wall time.
            double nextStatus = 10;
            int shotIndex = 0;
            long prevTicks = start;
            long firstDiscPs = -1;            // the first PLAY's reception time
            // This second PLAY handler records only the first PLAY, in board picoseconds, and
            // FastBoot reads that value back.
            board.Player.CommandReceived += c =>
            {
                if (firstDiscPs < 0 && c.Kind == LdpCommandKind.Play)
                    firstDiscPs = board.NowPs;
            };
            // Boot ends with the reason "first PLAY" once the player has counted a PLAY command.
            // The boot speed defaults to 1.0.
            FastBoot boot = new FastBoot(() => board.NowPs, board.RunUntil, () => board.Player.PlayCount > 0 ? "first PLAY" : null, _o.BootSpeed ?? 1.0, 20, () => firstDiscPs);
            if (boot.Fast)
            {
                // Muted while the start-up phase runs fast. The disc feed's channels and the
                // PSGs stay off until it is over.
                bootMute = true;
                // Feeder channels 1 and 2 stay off until CompleteBootPhase turns them back on.
                disc.Feeder.SetChannel(1, false);
                disc.Feeder.SetChannel(2, false);
            }

            // Handle returns true only for Quit, so real and injected events share one path.
            // Resize and expose events force the next frame to be presented.
            bool Handle(in PlatformEvent e)
            {
                if (e.Kind is PlatformEventKind.Resized or PlatformEventKind.Exposed)
                    dirty = true;
                switch (front.Process(in e))
                {
                    case FrontAction.Quit:
                        return true;
                    case FrontAction.Restart:
                        // The DIP edits are committed before the Reset, so the board restarts
                        // after they are in place. dips may be null.
                        dips?.Commit();
                        board.Reset();
                        dirty = true;
                        break;
                    case FrontAction.ToggleFullscreen:
                        display.Fullscreen = !display.Fullscreen;
                        // The new state is passed to the session settings so that the menu shows
                        // the real fullscreen state.
                        SessionSettings.FullscreenIs(front.Menu, display.Fullscreen);
                        dirty = true;
                        break;
                }

                return false;
            }

            // This runs once, when boot.Step reports that the fast phase is over.
            void CompleteBootPhase()
            {
                bootMute = false;
                disc.Feeder.SetChannel(1, true);
                disc.Feeder.SetChannel(2, true);
                // Setting overlayVersion to -1 forces an overlay redraw on the next iteration,
                // because no overlay was drawn while the fast phase ran.
                overlayVersion = -1;
                Log($"start-up over ({boot.EndReason}): {board.NowPs / 1e12:0.0} s of program time ran in {boot.FastWallSeconds:0.0} s");
            }

            // This is the allocation baseline for the MB/s figure in the summary.
            long machineAllocBefore = GC.GetTotalAllocatedBytes();
            bool firstPictureLogged = false;
            Log($"running ({StartupClock.ProcessAgeMs():0} ms after the process start)");
            while (!quit)
            {
                long tick = clock.Ticks;
                // A stall is a gap of more than 1/15 s, about 67 ms, between the end of one
                // iteration and the start of the next. The first iteration is skipped because
                // prevIterDoneTicks starts at 0.
                if (prevIterDoneTicks != 0 && tick - prevIterDoneTicks > clock.TicksPerSecond / 15L)
                {
                    stalls++;
                    Log($"loop was not scheduled for {clock.SecondsBetween(prevIterDoneTicks, tick) * 1000:0} ms");
                }

                // nowS is wall time since start and includes paused time, so --max-seconds,
                // injections, screenshots and status all run on wall time.
                double nowS = clock.SecondsBetween(start, tick);
                if (_o.MaxSeconds > 0 && nowS >= _o.MaxSeconds)
                {
                    Log("--max-seconds reached");
                    break;
                }

                // All pending events are drained even after a quit, and the loop only breaks after
                // front.Update.
                while (display.TryPollEvent(out PlatformEvent e))
                {
                    if (Handle(in e))
                        quit = true;
                }

                // Injected events that are due by nowS go through the same Handle as real events.
                while (injectSchedule.TryTake(nowS, out InjectEvent scheduled))
                {
                    PlatformEvent synthesized = scheduled.ToPlatformEvent();
                    Log("inject: " + (scheduled.PadButton < 0 ? "key " + scheduled.Scancode : "pad button " + scheduled.PadButton) + (scheduled.Down ? " down" : " up"));
                    if (Handle(in synthesized))
                        quit = true;
                }

                front.Update();
                if (quit)
                    break;
                // The flag is set by the pause input in OnArcade and consumed here, so each press
                // toggles the pause once.
                if (_pauseToggle)
                {
                    _pauseToggle = false;
                    pause.ToggleUser();
                }

                // Update returns true only when the pause state changes, and the disc is told
                // about that change.
                if (pause.Update(front.MenuOpen, tick))
                {
                    lastPaused = pause.Paused;
                    disc.SetHostPaused(lastPaused);
                    Log(front.MenuOpen ? "paused (menu)" : lastPaused ? "paused" : "resumed");
                }

                // The menu mute follows the menu on every iteration and is read by the mixer
                // callback.
                menuMute = front.MenuOpen;
                long machineStart = clock.Ticks;
                // prevTicks advances even while paused, so the first step after a resume does not
                // include the paused time.
                double stepSeconds = clock.SecondsBetween(prevTicks, tick);
                prevTicks = tick;
                if (!lastPaused)
                {
                    // The catch-up bound leaves out the time spent paused.
                    long hostElapsedPs = (long)(clock.SecondsBetween(start, tick) * 1e12)
                        - (long)(pause.PausedTicks * 1e12 / clock.TicksPerSecond);
                    // Step advances the board. resets copies the running count of catch-up limit
                    // hits for the summary.
                    if (boot.Step(stepSeconds, hostElapsedPs))
                        CompleteBootPhase();
                    resets = boot.LagResets;
                }

                disc.Update();
                // Frames queued by the disc are drained and discarded; the shown picture comes
                // from player.TryGetCurrentFrame below.
                while (disc.TryTakeFrame(out _))
                {
                }

                // The picture is blanked during the fast boot, when the player squelches the video
                // (unless --no-squelch is set), or when the board hides the disc.
                bool squelchNow = boot.Fast || (!_o.NoSquelch && board.Player.VideoSquelched) || board.HidesDisc;
                // The black frame is submitted only on the change. When the squelch lifts,
                // shownDiscFrame is reset so that the next disc frame is submitted even if its
                // number matches the one shown before.
                if (squelchNow != squelch)
                {
                    squelch = squelchNow;
                    if (squelch)
                    {
                        display.SubmitI420(info.Width, info.Height, blackY, info.Width, neutralC, chromaWidth, neutralC, chromaWidth);
                        dirty = true;
                    }
                    else
                        shownDiscFrame = -1;
                }

                // nowTicks marks the end of the machine phase for the long-iteration breakdown.
                long nowTicks = clock.Ticks;
                if (!squelch && player.TryGetCurrentFrame(out VideoFrame frame))
                {
                    // A frame with the same number as the one on screen is not submitted again.
                    if (frame.Number != shownDiscFrame)
                    {
                        display.SubmitI420(frame.Width, frame.Height, frame.Y, frame.YStride, frame.U, frame.UStride, frame.V, frame.VStride);
                        shownDiscFrame = frame.Number;
                        if (!firstPictureLogged)
                        {
                            firstPictureLogged = true;
                            Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms after the process start (disc picture {frame.Number})");
                        }

                        dirty = true;
                    }

                    // Each fetched frame is disposed, whether or not it was submitted.
                    frame.Dispose();
                }

                // The overlay is redrawn on new fields, at most 60 times a second.
                if (!boot.Fast && board.Fields != overlayVersion && tick - overlayTick >= clock.TicksPerSecond / 60L)
                {
                    // overlayVersion holds the field count at the last render. With the 1/60 s
                    // spacing, extra fields in between are skipped.
                    overlayVersion = board.Fields;
                    overlayTick = tick;
                    RenderOverlay(board, display.Overlay, overlayScale);
                    overlayRenders++;
                    dirty = true;
                }

                long shotStart = clock.Ticks;
                if (nowS >= nextShot)
                {
                    // The next shot time is advanced by the interval rather than from now, so the
                    // shots keep their fixed spacing.
                    nextShot += _o.ScreenshotEverySeconds;
                    // The overlay is redrawn first so that the shot shows the current fields,
                    // except while the fast boot phase runs.
                    if (!boot.Fast)
                        RenderOverlay(board, display.Overlay, overlayScale);
                    // The pre-increment makes the first shot index 1.
                    SaveScreenshot(player, display, info, displayAspect, squelch, ref shotBuffer, nowS, ++shotIndex, board);
                    if (front.MenuOpen)
                        menuLayer.SaveShot(_o.ScreenshotDirectory, shotIndex, nowS);
                }

                long shotEnd = clock.Ticks;
                if (menuLayer.Sync(display))
                    dirty = true;
                // The heartbeat re-emits the frame: an OS-compositor blink must not leave a
                // blank window at rest.
                if (dirty || tick - prevPresentTicks > clock.TicksPerSecond / 4L)
                {
                    // The frame is presented when something changed, or at least every 0.25 s as a
                    // heartbeat.
                    display.Present();
                    prevPresentTicks = tick;
                    dirty = false;
                }

                if (_o.Verbose && nowS >= nextStatus)
                {
                    nextStatus += 10;
                    string audio = pump == null ? "" : $", audio underruns {pump.Underruns}, resyncs {disc.Feeder.Resyncs}";
                    Log($"status: disc frame {board.Player.CurrentFrame}, fields {board.Fields}, late {player.LateFrames}, skipped {player.SkippedFrames}, overlay renders {overlayRenders}{audio}");
                }

                long iterEnd = clock.Ticks;
                // The timings split the iteration into events, machine, picture, screenshot and
                // present phases, using the marks taken along the loop.
                if (iterEnd - tick > clock.TicksPerSecond / 15L)
                {
                    longIterations++;
                    Log($"long loop iteration {clock.SecondsBetween(tick, iterEnd) * 1000:0} ms: events {clock.SecondsBetween(tick, machineStart) * 1000:0}, machine {clock.SecondsBetween(machineStart, nowTicks) * 1000:0}, picture {clock.SecondsBetween(nowTicks, shotStart) * 1000:0}, screenshot {clock.SecondsBetween(shotStart, shotEnd) * 1000:0}, present {clock.SecondsBetween(shotEnd, iterEnd) * 1000:0}");
                }

                // This mark is taken before the sleep, so the sleep counts toward the next
                // iteration's stall check.
                prevIterDoneTicks = clock.Ticks;
                Thread.Sleep(1);
            }

            // Final summary.
            double runSeconds = clock.SecondsBetween(start, clock.Ticks);
            Log("shutting down");
            // These are the MB allocated since the baseline, divided by the run seconds.
            double machineMBps = runSeconds > 0 ? (GC.GetTotalAllocatedBytes() - machineAllocBefore) / (1024.0 * 1024.0) / runSeconds : 0;
            // The processor time covers the whole process, setup included. 6 s over a 20 s run
            // gives 30 %.
            double machineCpu = runSeconds > 0 ? Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / runSeconds * 100 : 0;
            if (player.DecoderError != null)
                Log("video decoder error: " + player.DecoderError.Message);
            if (pump?.Error != null)
                Log("audio thread error: " + pump.Error.Message);
            CultureInfo ic = CultureInfo.InvariantCulture;
            LaserdiscPlayer loadedPlayer = board.Player;
            Log("---- run summary ----");
            Log(string.Create(ic, $"ran {runSeconds:0.0} s; machine time {board.NowPs / 1e12:0.0} s, {board.Game.Cycles} Z80 cycles, {board.Fields} fields, catch-up limit hit {resets}x"));
            Log(string.Create(ic, $"player: {loadedPlayer.SearchCount} searches ({loadedPlayer.FailedSearchCount} failed), {loadedPlayer.PlayCount} PLAY, {loadedPlayer.UnknownCommandCount} unknown commands, {board.PlayerBus.CodesTaken} command codes; unmapped board accesses {board.UnmappedAccesses}"));
            foreach (string report in board.UnmappedLog)
                Log("  unmapped " + report);
            Log(string.Create(ic, $"picture: late {player.LateFrames}, skipped {player.SkippedFrames}; overlay renders {overlayRenders}"));
            if (pump != null)
                Log(string.Create(ic, $"audio: underruns {pump.Underruns}, chunks {pump.Chunks}, smallest queue {pump.MinQueuedSeconds * 1000:0} ms, re-syncs {disc.Feeder.Resyncs}, largest drift {disc.Feeder.MaxDriftSeconds * 1000:0} ms, peak {pump.Peak * 100.0 / 32768:0} %"));
            Log(string.Create(ic, $"cpu: {machineCpu:0.0} % of one core; managed allocation {machineMBps:0.00} MB/s; long loop iterations {longIterations}, scheduler stalls {stalls}"));
            // The pump is disposed before the device it writes to.
            pump?.Dispose();
            audioOut?.Dispose();
            return 0;
        }
        finally
        {
            // Every exit from the try disposes the disc service, including a break out of the loop
            // or an exception.
            disc?.Dispose();
        }
    }

    /// <summary>
/// Renders the board's video RAM into the overlay canvas and marks the canvas for upload.
/// </summary>
private static void RenderOverlay(InterstellarBoard board, IOverlayCanvas canvas, int scale)
    {
        board.Video.RenderRgba(board.VideoRam, canvas.Pixels, scale);
        // The canvas is marked so that the display uploads the new pixels on the next Present.
        canvas.MarkDirty();
    }

    /// <summary>
/// Gives the names of the arcade-side input codes for the verbose input log.
/// </summary>
    private static string ArcadeName(int code)
    {
        // The codes here are the same ones OnArcade handles, and unknown codes are named by their
        // number.
        switch (code)
        {
            case 1: return "left";
            case 3: return "right";
            case 6: return "fazer";
            case 21: return "burn";
            case 20: return "flap left";
            case 22: return "flap right";
            case 4: return "start";
            case 23: return "start 2";
            case 9: return "coin 1";
            case 10: return "coin 2";
            case 14: return "test switch";
            case 19: return "pause";
            default: return "code " + code;
        }
    }

    /// <summary>
    /// Each arcade code sets one board input to the press state. Unknown codes are only logged.
    /// </summary>
    private void OnArcade(InterstellarBoard board, int code, bool down)
    {
        if (_o.Verbose)
            Log($"input: {ArcadeName(code)} {(down ? "down" : "up")} (disc frame {board.Player.CurrentFrame})");
        switch (code)
        {
            case 1: board.SetInput(InterstellarInput.Left, down); break;
            case 3: board.SetInput(InterstellarInput.Right, down); break;
            case 6: board.SetInput(InterstellarInput.Fazer, down); break;
            case 21: board.SetInput(InterstellarInput.Burn, down); break;
            case 20: board.SetInput(InterstellarInput.FlapLeft, down); break;
            case 22: board.SetInput(InterstellarInput.FlapRight, down); break;
            case 4: board.SetInput(InterstellarInput.Start1, down); break;
            case 23: board.SetInput(InterstellarInput.Start2, down); break;
            case 9: board.SetInput(InterstellarInput.Coin1, down); break;
            case 10: board.SetInput(InterstellarInput.Coin2, down); break;
            case 14:
                // The test switch only acts on a press. Each press flips the Test input and
                // restarts the board.
                if (down)
                {
                    bool enabled = !board.GetInput(InterstellarInput.Test);
                    board.SetInput(InterstellarInput.Test, enabled);
                    board.Reset();
                    Log("test mode " + (enabled ? "ON (the INPUT TEST screen comes up; the test switch moves on to the next test)" : "OFF") + ": the board was restarted");
                }

                break;
            case 19:
                // The pause input only sets the flag, and the main loop toggles the pause state.
                if (down) _pauseToggle = true;
                break;
        }
    }

    /// <summary>
    /// The screenshot compositor puts the video frame under the overlay and scales both to
    /// the storage height. It writes one PNG per shot. While the picture is squelched there
    /// is no video frame, so only the overlay is composed.
    /// </summary>
    private void SaveScreenshot(
        DiscVideoPlayer player, IDisplay display, VideoInfo info, double aspect,
        bool squelched, ref byte[] buffer, double elapsed, int index, InterstellarBoard board)
    {
        IOverlayCanvas overlay = display.Overlay;
        int height = info.Height;
        // The shot width follows the display aspect, so a height of 480 at 4/3 gives 640.
        int width = (int)Math.Round(height * aspect);
        // The RGB buffer, at 3 bytes per pixel, is allocated on the first shot and reused after
        // that, so its size is set by that first call.
        buffer ??= new byte[width * height * 3];
        VideoFrame frame = null;
        try
        {
            if (!squelched)
                player.TryGetCurrentFrame(out frame);
            if (frame != null)
                Compositor.Compose(
                    frame.Y, frame.U, frame.V, frame.Width, frame.Height,
                    overlay.Pixels, overlay.Width, overlay.Height, width, height, buffer);
            else
                Compositor.Compose(
                    ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, ReadOnlySpan<byte>.Empty, 0, 0,
                    overlay.Pixels, overlay.Width, overlay.Height, width, height, buffer);
            // An invariant-culture name such as shot_001_012.5s.png keeps the decimal point the
            // same under every locale.
            string shotPath = Path.Combine(_o.ScreenshotDirectory, string.Create(CultureInfo.InvariantCulture, $"shot_{index:000}_{elapsed:000.0}s.png"));
            File.WriteAllBytes(shotPath, PngEncoder.Encode(width, height, buffer, 3));
            Log($"screenshot {Path.GetFileName(shotPath)} (disc frame {board.Player.CurrentFrame}, shown video frame {frame?.Number.ToString() ?? "none"}, {(squelched ? "search blanking" : "video")})");
        }
        finally
        {
            // The fetched frame is disposed even when composing or writing fails.
            frame?.Dispose();
        }
    }
    }
