namespace RennoRex.App.Rom;

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Disc;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.Boards.Badlands;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using RennoRex.Platform;
using RennoRex.Sound;
using RennoRex.Video;

/// <summary>
/// Runs a Badlands board under the generic window: the game program on its
/// 6809, the sound chips behind the clocked audio output, the disc's picture
/// and the disc's own sound on the transport, the scripted arcade input, and
/// the text overlay on a second window texture.
/// </summary>
public sealed class BadlandsEngine
{
    private readonly AppOptions _o;
    private bool _pauseToggle;

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint ms);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint ms);

    /// <summary>
    /// Timestamp taken first thing, so every log line and the final wall clock measure from the
    /// process start and can be compared with the starter's own clock (see StartupClock).
    /// </summary>
    private readonly long _startTicks = System.Diagnostics.Stopwatch.GetTimestamp();

    public BadlandsEngine(AppOptions options)
    {
        _o = options;
    }

    private void Log(string message)
    {
        double seconds = (double)(System.Diagnostics.Stopwatch.GetTimestamp() - _startTicks) / System.Diagnostics.Stopwatch.Frequency;
        Console.WriteLine($"[{seconds,7:0.000}] {message}");
    }

    /// <summary>
    /// Runs the engine and returns the process exit code: zero after a normal run (window
    /// closed, or <c>--max-seconds</c> reached), two for a bad injection schedule, three when
    /// a frame file or video file is missing or the ROM set does not check out; other expected
    /// failures get the code ExitCodes gives them. An internal fault is not caught here: it
    /// propagates and the host's unhandled-exception filter reports it.
    /// </summary>
    public int Run()
    {
        // Machine time must stay locked to the wall clock across the fixed sleeps below (a stock
        // timer can delay any one step by ~15 ms and the picture falls behind the disc). One
        // tick for the whole run; systems without winmm simply run without it.
        try { timeBeginPeriod(1); } catch (DllNotFoundException) { }
        // Only the ROM check and the exit codes' expected kinds are turned into codes; anything
        // else propagates.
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
            // This pairs with timeBeginPeriod(1) on every exit path, including exceptions.
            try { timeEndPeriod(1); } catch (DllNotFoundException) { }
        }
    }

    /// <summary>The board options this command line asks for.</summary>
    public static BadlandsOptions BuildBoardOptions(AppOptions o)
    {
        var options = new BadlandsOptions();

        // Switch positions: only the banks the game's switch plan changes are set.
        var plan = GameSettings.Plan(o, "badlands");
        if (plan != null)
        {
            // Bank 0 of the plan is switch bank A and bank 1 is bank B.
            if (plan.Changed(0)) options.DipA = plan.Effective[0];
            if (plan.Changed(1)) options.DipB = plan.Effective[1];
        }

        if (o.CpuMHz.HasValue)
            options.CpuClockHz = (long)Math.Round(o.CpuMHz.Value * 1e6);
        if (o.ToneLevels != null)
            options.ToneLevels = o.ToneLevels.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        if (o.HitReplay)
            options.HitReplay = true;
        if (o.PsgVolume.HasValue)
            options.PsgVolume = o.PsgVolume.Value;
        if (o.FirqLines.HasValue)
            options.FirqLines = o.FirqLines.Value;

        if (o.PsgMHz.HasValue)
            options.PsgClockHz = (int)Math.Round(o.PsgMHz.Value * 1e6);

        // The disc player's timing: a fixed search time, 0.9 s unless --search-ms is given.
        options.Timing = PlayerTiming.Fixed(o.SearchMs.HasValue ? o.SearchMs.Value / 1000.0 : 0.9);
        return options;
    }

    private int RunCore()
    {
        Log($"startup: the engine starts {StartupClock.ProcessAgeMs():0} ms after the process start");
        string framePath = Path.GetFullPath(_o.FrameFilePath);
        if (!File.Exists(framePath))
        {
            Console.Error.WriteLine($"Frame file not found: {framePath}");
            return 3;
        }

        string? sdlDirectory = _o.SdlDirectory != null ? Path.GetFullPath(_o.SdlDirectory) : null;
        InjectSchedule injectSchedule;
        try
        {
            // A bad --inject schedule stops the run before any file or window is opened.
            injectSchedule = InjectSchedule.Parse(_o.Inject);
        }
        catch (FormatException e)
        {
            Console.Error.WriteLine("--inject: " + e.Message);
            return 2;
        }
        var roms = BadlandsGame.LoadRoms(Path.GetFullPath(_o.RomsPath));
        Log($"ROM set 'badlands' (Badlands) loaded (all {BadlandsGame.Definition.Regions.Sum(r => r.Files.Count)} files, checksums match)");

        FrameFile ff = FrameFile.Load(framePath);
        DiscLocation where = DiscLocation.Locate(framePath, ff);
        if (!File.Exists(where.VideoPath))
        {
            Console.Error.WriteLine($"Video file not found: {where.VideoPath}");
            return 3;
        }
        Log($"disc video: {Path.GetFileName(where.VideoPath)} (frame file says first disc frame {where.StartFrame})"
            + (where.IndexPath == null ? " (no index file: scanning the video)" : "")
            + (where.AudioPath == null ? "; no audio file" : $"; audio {Path.GetFileName(where.AudioPath)}"));

        // A persistent frame index stored where the decoder already cached frames, so a re-run does not
        // re-scan (--write <dir> moves it with everything else; otherwise LocalApplicationData).
        string indexCacheDir = _o.WriteDirectory != null
            ? Path.Combine(Path.GetFullPath(_o.WriteDirectory), "index-cache")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace", "index-cache");
        IFrameSource source = DiscOpener.Open(where.VideoPath, where.IndexPath, indexCacheDir, Log);
        if (_o.Fps != null)
        {
            var rate = DiscOpener.ParseRate(_o.Fps);
            Log($"frame rate overridden: {source.Info.FrameRate} -> {rate}");
            source = new RateOverrideSource(source, rate);
        }
        VideoInfo info = source.Info;

        var boardOptions = BuildBoardOptions(_o);
        // For example, offset 100 and scale 0.5 put disc frame 300 at file frame 100.
        FrameMap map = FrameMap.ForBadlands(info, _o.FrameOffset, _o.FrameScale, out string? profileWarning);
        Log($"frame mapping: file = round((disc - {map.Offset}) x {map.Scale}) [{map.Profile}]; disc frames below {map.Offset} show picture 0");
        if (profileWarning != null)
            Log("WARNING: " + profileWarning);

        double sourceFps = (double)info.FrameRate.Num / info.FrameRate.Den;
        double sourceAspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {sourceFps:0.###} fps, {info.FrameCount} frames, aspect {sourceAspect:0.###}");

        // The overlay texture: the 256x224 character screen at an integer scale (3 unless --overlay-width is given).
        int overlayScale = _o.OverlayWidth > 0 ? Math.Max(1, _o.OverlayWidth / 256) : 3;
        int overlayWidth = 256 * overlayScale;
        int overlayHeight = 224 * overlayScale;
        // The window is 720 lines (times --window-scale, at least 120) in the disc video's display
        // aspect, unless --window-width and --window-height set it.
        int windowWidth, windowHeight;
        if (_o.WindowWidth > 0) { windowWidth = _o.WindowWidth; windowHeight = _o.WindowHeight; }
        else { windowHeight = Math.Max(120, (int)Math.Round(720.0 * (_o.WindowScaleGiven ? _o.WindowScale : 1.0))); windowWidth = (int)Math.Round(windowHeight * sourceAspect); }

        var player = new DiscVideoPlayer(source, null, 8, true);

        // Native platform: window with overlay, game controller, audio output.
        using var display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - Badlands",
            WindowWidth = windowWidth,
            WindowHeight = windowHeight,
            Fullscreen = _o.Fullscreen,
            ShowCursor = _o.ShowCursor,
            VSync = _o.VSync,
            DisplayAspect = sourceAspect,
            OverlayWidth = overlayWidth,
            OverlayHeight = overlayHeight,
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
                    SampleRate = 48000,
                    Channels = 2,
                    NativeLibraryDirectory = sdlDirectory,
                    StartPaused = false,
                });
                audioOut.Volume = (float)_o.Volume;
                // Setting ACE_DEBUG_WAV to a path wraps the output so the mixed sound is also
                // written there.
                string tap = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV") ?? "";
                if (!string.IsNullOrEmpty(tap))
                    audioOut = new WavTapAudioOut(audioOut, tap);
            }
            catch (PlatformException e)
            {
                Log("WARNING: no audio device (" + e.Message + "); running silent");
            }
        }

        // The disc's own sound, when there is an audio file and an audio output.
        DiscAudio? discAudio = null;
        // Disc sound is only opened when there is an output to play it; a file that cannot be read
        // leaves the run going without it.
        if (where.AudioPath != null && audioOut != null)
        {
            try { discAudio = DiscAudio.Open(where.AudioPath, 48000); }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
            { Log("WARNING: disc audio not available: " + e.Message); }
        }
        var sound = new SoundMixer(48000, 16);

        using var disc = new DiscService(player, discAudio, 0, where.BasePath, 48000,
            _o.AudioOffsetMs / 1000.0, Log);
        disc.Feeder.FoldToMono = !_o.DiscStereo;            // the disc audio is folded to mono unless --disc-stereo
        disc.Feeder.FoldGainDb = _o.FoldGainDb;             // gain of the mono fold, in dB
        // The transport maps disc frames to file frames; searches are adjusted to the clip starts.
        var transport = new DiscServiceTransport(disc, map)
        {
            SeekAdjust = BadlandsClipStarts.Adjust,
        };

        var board = new BadlandsBoard(roms, transport, boardOptions);
        Log($"board: 6809 {boardOptions.CpuClockHz / 1e6:0.###} MHz, sound chip {boardOptions.PsgClockHz / 1e6:0.######} MHz, field every {boardOptions.FieldPeriodNum / (double)boardOptions.FieldPeriodDen * 1000.0:0.###} ms, DIP A {boardOptions.DipA:X2} B {boardOptions.DipB:X2} (raw, closed = 0)");

        // Two sound chips; every sound write the board queues names the one it goes to.
        var psg = new Sn76489(boardOptions.PsgClockHz, 15, 3u);
        var psg2 = new Sn76489(boardOptions.PsgClockHz, 15, 3u);
        // The chip volume is four times the board option. For example, 0.25 gives 1.0.
        psg.MasterVolume = psg2.MasterVolume = (float)(4.0 * boardOptions.PsgVolume);

        for (int tone = 0; tone < 3; tone++) { psg.SetToneLevel(tone, boardOptions.ToneLevels[tone]); psg2.SetToneLevel(tone, boardOptions.ToneLevels[tone]); }

        // Mixing buffers for the two chips, allocated once and grown only if a batch is larger.
        float[] psgMono = new float[4096];
        float[] psgMono2 = new float[4096];

        // One-pole limiter state (gain starts instantly, recovers over 120 ms; see the mix below).
        float limiterGain = 1f;
        // With 48000 samples a second, 120 ms is 5760 samples, so each sample moves the gain about
        // 1/5760 (≈0.000174) of the way back to 1; after 120 ms of quiet it has recovered about 63
        // % of the way.
        float limiterRelease = (float)(1.0 - Math.Exp(-1.0 / (48000 * 0.120)));

        // The chip sound is muted during a fast boot and while the menu is open.
        bool bootMute = false;
        bool menuMute = false;

        // Feeds the queued sound writes to their chip, then renders both chips and adds them to the disc audio.
        void mix(Span<short> stereo)
        {
            int frames = stereo.Length / 2;
            // Queued writes are drained before the mute and empty-batch return. That keeps both
            // chips' registers current, so they resume with the latest state when the mute ends.
            foreach (var w in board.TakeSoundWrites())
                (w.Item2 == 0 ? psg : psg2).Write(w.Item3);
            if (frames == 0 || bootMute || menuMute) return;
            // Both buffers are replaced together, so checking the first one's length covers the
            // second.
            if (psgMono.Length < frames) { psgMono = new float[frames]; psgMono2 = new float[frames]; }
            var mono = psgMono.AsSpan(0, frames);
            var mono2 = psgMono2.AsSpan(0, frames);
            psg.Render(mono, 48000);
            psg2.Render(mono2, 48000);
            for (int i = 0; i < frames; i++)
            {
                // The two chips are averaged rather than summed, so two chips at full level give
                // the level of one.
                float mixedChip = (mono[i] + mono2[i]) * 0.5f;
                // A one-pole limiter: the gain drops to whatever the sample needs the moment it
                // arrives, so a peak can not get through at all, and recovers slowly over 120 ms.
                float peak = Math.Abs(mixedChip);
                // Any sample above 0.55 gets exactly the gain that brings it to 0.55. For example,
                // a peak of 1.1 gives a gain of 0.5. Quieter samples aim for full gain.
                float target = peak > 0.55f ? 0.55f / peak : 1f;
                // Attack is instant and release is the one-pole step. Because the gain can only
                // fall at once, no limited sample leaves the limiter above 0.55.
                if (target < limiterGain) limiterGain = target; else limiterGain += (1f - limiterGain) * limiterRelease;
                // tanh gives the limited level a soft knee. tanh(0.55) ≈ 0.50, so the chip part
                // never goes much past about 16400 of the 32767 range.
                int cabinet = (int)(Math.Tanh(mixedChip * limiterGain) * 32767);
                // The sum is taken in int because disc sound plus chip sound can pass the short
                // range. A bare cast would wrap a loud sample to the opposite sign, so the clamp
                // must stay.
                int l = stereo[2 * i] + cabinet, r = stereo[2 * i + 1] + cabinet;
                stereo[2 * i] = (short)Math.Clamp(l, short.MinValue, short.MaxValue);
                stereo[2 * i + 1] = (short)Math.Clamp(r, short.MinValue, short.MaxValue);
            }
        }

        sound.ExtraSource = mix;
        AudioPump? pump = null;
        // With no audio output there is no pump, so mix is never called and the chip writes queue
        // up undrained.
        if (audioOut != null)
        {
            pump = new AudioPump(audioOut, disc.Feeder, sound, 0.08);
            pump.Start();
        }

        // Disc-level observation: player events and bytes, the modelled search.
        board.Player.SearchFinished += r => Log($"player: search {r.Frame} {(r.Success ? "done" : "FAILED")}, {(board.Player.SearchEndPs - board.Player.SearchStartPs) / 1e9:0} ms modelled");
        board.Player.CommandReceived += c =>
        {
            if (c.Kind == LdpCommandKind.Play) Log("player: PLAY");
        };
        if (_o.Verbose)
            board.PlayerByteTaken += b => Log($"player: byte {b:X2} (disc frame {board.Player.CurrentFrame})");

        // Keyboard, game controller, and the scripted injections: one input front. The bindings are
        // the --bindings table if one was given, the defaults otherwise.
        var bindings = _o.ResolvedBindings ?? BindingTable.Default("badlands", 80);
        var mapper = new InputMapper(
            code => OnArcade(board, code, true),
            code => OnArcade(board, code, false),
            bindings, Log);
        var front = new InputFront(bindings, mapper, Log, null);
        bool shootSign = _o.ShootSign;
        byte[] mapScratch = new byte[2048];
        var menu = front.Menu;
        var graphics = new RennoRex.App.Graphics.MenuLayer(menu, _o.TtfDirectory, _o.SdlDirectory, _o.UiFont);

        // The menu: volume, fullscreen and pause, the board's switches, and the SHOOT sign cheat.
        menu.Configure(audioOut != null, true, true);
        DipMenuSession? dips = DipMenuSession.Attach("badlands", _o, menu,
            bytes =>
            {
                board.Options.DipA = bytes[0];
                board.Options.DipB = bytes[1];
            },
            Log);
        menu.AddCheat("shoot-sign", "SHOOT sign", shootSign);
        SessionSettings.Begin(menu, _o.Volume, display.Fullscreen,
            v => { if (audioOut != null) audioOut.Volume = (float)v; });

        foreach (var gp in display.Input.Gamepads)
            Log($"gamepad: {gp.Item2}");

        // The black picture shown while the video is squelched, in the disc video's own I420 layout.
        var blackY = new byte[info.Width * info.Height];
        // 16 luma and 128 chroma are black and neutral in the studio-range YUV the I420 frames
        // use.
        Array.Fill(blackY, (byte)16);                       // black luma
        // Chroma is rounded up for odd sizes. For example, a width of 721 gives 361.
        int chromaWidth = (info.Width + 1) / 2, chromaHeight = (info.Height + 1) / 2;
        var blackChroma = new byte[chromaWidth * chromaHeight];
        Array.Fill(blackChroma, (byte)128);   // neutral colour

        var clock = MonotonicClock.Instance;
        long startTicks = clock.Ticks;
        var gate = new PauseGate();
        bool paused = false;                                  // pauses the machine (the disc holds still)
        int lastFrameNumber = -1;
        bool squelched = false;
        long lastPresentTicks = 0;
        long lastIterationEnd = 0;
        long lastOverlayTicks = 0;
        long overlayMinTicks = clock.TicksPerSecond / 60;     // at most one overlay render per 60 Hz field
        long overlayVersion = -1;                             // the character-RAM version last rendered
        menu.CheatChanged += (id, on) =>                      // the SHOOT sign is drawn by the overlay: a change forces a re-render
        {
            if (id == "shoot-sign")
            {
                shootSign = on;
                overlayVersion = -1;
                Log($"cheat: SHOOT sign {(on ? "on" : "off")}");
            }
        };
        long overlayRenders = 0;
        bool dirty = true;
        bool quit = false;

        // Live screenshots into the screenshot directory, one every --screenshot-every-seconds.
        double nextShotSeconds = _o.ScreenshotDirectory != null
            ? _o.ScreenshotEverySeconds : double.MaxValue;
        byte[]? shotBuffer = null;
        if (_o.ScreenshotDirectory != null)
            Directory.CreateDirectory(_o.ScreenshotDirectory);

        double nextReportSeconds = 10;
        int shotsTaken = 0;
        long schedulerStalls = 0;
        long longIterations = 0;
        long lagResets = 0;
        long firstDiscPs = -1;                                       // first PLAY command: when the disc starts
        board.Player.CommandReceived += c =>
        {
            // Only the first PLAY is recorded; later PLAY commands leave it unchanged.
            if (firstDiscPs < 0 && c.Kind == LdpCommandKind.Play)
                firstDiscPs = board.NowPs;
        };
        var boot = new FastBoot(
            () => board.NowPs,
            board.RunUntil,
            () => board.Player.PlayCount > 0 ? "first PLAY" : null,
            _o.BootSpeed ?? 1.0, 20,
            () => firstDiscPs);
        void finishBoot()
        {
            bootMute = false;
            disc.Feeder.SetChannel(1, true);
            disc.Feeder.SetChannel(2, true);
            // The overlay is never rendered while boot.Fast, so the first field after the boot
            // must be forced through the version check.
            overlayVersion = -1;
            Log($"start-up over ({boot.EndReason}): {board.NowPs / 1e12:0.0} s of program time ran in {boot.FastWallSeconds:0.0} s");
        }
        long lastIterationTicks = startTicks;
        // A fast boot starts with the chips and disc channels 1 and 2 silent; finishBoot is the
        // only place they are turned back on.
        if (boot.Fast) { bootMute = true; disc.Feeder.SetChannel(1, false); disc.Feeder.SetChannel(2, false); }
        // Allocation is counted from here, so start-up allocations do not weigh on the MB/s
        // figure.
        long allocatedBeforeLoop = GC.GetTotalAllocatedBytes(false);
        bool first = false;
        Log($"running ({StartupClock.ProcessAgeMs():0} ms after the process start)");
        PlatformEvent platformEvent = default;
        VideoFrame? frame = null;
        while (!quit)
        {
            long iterationStart = clock.Ticks;
            // A gap of more than 1/15 s (≈67 ms) between iterations counts as a scheduler stall.
            if (lastIterationEnd != 0 && iterationStart - lastIterationEnd > clock.TicksPerSecond / 15)
            {
                schedulerStalls++;
                Log($"loop was not scheduled for {clock.SecondsBetween(lastIterationEnd, iterationStart) * 1000:0} ms");
            }
            double elapsed = clock.SecondsBetween(startTicks, iterationStart);
            // --max-seconds is measured in wall time, pauses included.
            if (_o.MaxSeconds > 0 && elapsed >= _o.MaxSeconds)
            {
                Log("--max-seconds reached");
                break;
            }

            while (display.TryPollEvent(out platformEvent))
            {
                if (Handle(in platformEvent)) quit = true;
            }
            // Synthetic input: keyboard-equivalent commands at their wall-clock offsets, the
            // same path the window's own keys take.
            while (injectSchedule.TryTake(elapsed, out var injected))
            {
                var plat = injected.ToPlatformEvent();
                Log($"inject: {(injected.PadButton < 0 ? $"key {injected.Scancode}" : $"pad button {injected.PadButton}")} {(injected.Down ? "down" : "up")}");
                if (Handle(in plat)) quit = true;
            }

            // The menu and the window's own restart are applied here, on the thread that talks to
            // the board: never from inside an event.
            front.Update();
            if (quit) break;

            // The pause key only sets a flag from the input callback; the gate itself is toggled
            // here, on the loop thread.
            if (_pauseToggle) { _pauseToggle = false; gate.ToggleUser(); }
            // Update reports true only when the paused state changes, so the disc and the log see
            // each change once.
            if (gate.Update(front.MenuOpen, iterationStart))
            {
                paused = gate.Paused;
                disc.SetHostPaused(paused);
                Log(front.MenuOpen ? "paused (menu)" : (paused ? "paused" : "resumed"));
            }

            // The chip sound is muted while the menu is open.
            menuMute = front.MenuOpen;

            // Advance the board to the wall clock (the transport moves the disc inside), then
            // take the picture the player hands over.
            long machineStart = clock.Ticks;
            double hostDt = clock.SecondsBetween(lastIterationTicks, iterationStart);
            lastIterationTicks = iterationStart;
            // While paused the board does not advance. hostDt is still taken above, so the first
            // step after a resume does not see the whole pause as one interval.
            if (!paused)
            {
                // Wall time since start, minus the time spent paused, expressed in picoseconds,
                // the board's unit. For example, 10 s running with 2 s paused gives 8e12. Without
                // the subtraction the machine would race to catch up on paused time after a
                // resume.
                long wallPs = (long)(clock.SecondsBetween(startTicks, iterationStart) * 1e12) - (long)(gate.PausedTicks * 1e12 / clock.TicksPerSecond);
                if (boot.Step(hostDt, wallPs)) finishBoot();
                lagResets = boot.LagResets;
            }
            disc.Update();
            // Queued service frames are discarded; the picture is read from the player below.
            while (disc.TryTakeFrame(out _)) { }

            // While the board squelches the video (and during a fast boot) the window shows black;
            // when it ends the next disc frame is shown whatever its number.
            bool nowSquelched = boot.Fast || (!_o.NoSquelch && board.Player.VideoSquelched);
            if (nowSquelched != squelched)
            {
                squelched = nowSquelched;
                if (squelched)
                {
                    // The same neutral chroma plane serves as both U and V.
                    display.SubmitI420(info.Width, info.Height, blackY, info.Width, blackChroma, chromaWidth, blackChroma, chromaWidth);
                    dirty = true;
                }
                else lastFrameNumber = -1;
            }
            long machineStop = clock.Ticks;
            if (!squelched && player.TryGetCurrentFrame(out frame))
            {
                if (frame.Number != lastFrameNumber)
                {
                    display.SubmitI420(frame.Width, frame.Height, frame.Y, frame.YStride, frame.U, frame.UStride, frame.V, frame.VStride);
                    lastFrameNumber = frame.Number;
                    if (!first) { first = true; Log($"startup: first disc picture {StartupClock.ProcessAgeMs():0} ms after the process start (disc picture {frame.Number})"); }
                    dirty = true;
                }
                // Each frame taken is disposed in the same iteration, whether or not it was shown.
                frame.Dispose();
            }

            // Re-render the overlay only if something changed the character RAM, and at most
            // once per field; a still screen composites nothing at all.
            if (!boot.Fast && board.VideoVersion != overlayVersion && (iterationStart - lastOverlayTicks) >= overlayMinTicks)
            {
                overlayVersion = board.VideoVersion;
                lastOverlayTicks = iterationStart;
                RenderOverlay(board, display.Overlay, overlayScale, shootSign, mapScratch);
                overlayRenders++;
                dirty = true;
            }

            // Live screenshots: composite the picture underneath and the overlay over it with the
            // display aspect stretch, so the PNG is what the window shows, not the raw frame buffer.
            long afterPicture = clock.Ticks;
            if (elapsed >= nextShotSeconds)
            {
                // The next shot time advances by the interval, not from now, so shots stay on a
                // fixed grid. A loop that falls behind by several intervals takes one shot per
                // iteration until it catches up.
                nextShotSeconds += _o.ScreenshotEverySeconds;
                // The overlay is re-rendered so the shot is not up to one field old.
                // overlayVersion is left alone, so the regular render still runs.
                if (!boot.Fast) RenderOverlay(board, display.Overlay, overlayScale, shootSign, mapScratch);
                SaveScreenshot(player, display, info, sourceAspect, squelched, ref shotBuffer, elapsed, ++shotsTaken, board);
                if (front.MenuOpen)
                    graphics.SaveShot(_o.ScreenshotDirectory, shotsTaken, elapsed);
            }
            // The menu layer follows the window.
            long afterShot = clock.Ticks;
            if (graphics.Sync(display)) dirty = true;
            // The window is presented at least every quarter second even when nothing changed.
            if (dirty || (iterationStart - lastPresentTicks) > clock.TicksPerSecond / 4)
            {
                display.Present();
                lastPresentTicks = iterationStart;
                dirty = false;
            }

            if (_o.Verbose && elapsed >= nextReportSeconds)
            {
                nextReportSeconds += 10;
                Log($"status: disc frame {board.Player.CurrentFrame}, fields {board.Fields}" +
                    $", late {player.LateFrames}, skipped {player.SkippedFrames}, overlay renders {overlayRenders}" +
                    (pump == null ? "" : $", audio underruns {pump.Underruns}, resyncs {disc.Feeder.Resyncs}"));
            }

            long afterPresent = clock.Ticks;
            // The same 1/15 s limit applies to one iteration's own work; the log splits the
            // iteration into its phases.
            if (afterPresent - iterationStart > clock.TicksPerSecond / 15)
            {
                longIterations++;
                Log($"long loop iteration {clock.SecondsBetween(iterationStart, afterPresent) * 1000:0} ms: events {clock.SecondsBetween(iterationStart, machineStart) * 1000:0} ms, machine {clock.SecondsBetween(machineStart, machineStop) * 1000:0} ms, picture {clock.SecondsBetween(machineStop, afterPicture) * 1000:0} ms, screenshot {clock.SecondsBetween(afterPicture, afterShot) * 1000:0} ms, present {clock.SecondsBetween(afterShot, afterPresent) * 1000:0} ms");
            }
            lastIterationEnd = clock.Ticks;
            // This sleep is about 1 ms only because of timeBeginPeriod(1) in Run; with the stock
            // timer it can be up to ~15 ms.
            Thread.Sleep(1);                                  // yield
        }

        double totalSeconds = clock.SecondsBetween(startTicks, clock.Ticks);
        Log("shutting down");
        // This is the allocation rate from the loop start: bytes / 1048576 / seconds.
        double allocationMb = totalSeconds > 0
            ? (GC.GetTotalAllocatedBytes(false) - allocatedBeforeLoop) / 1048576.0 / totalSeconds : 0;
        // This counts all threads' CPU time since process start against loop time, so it can pass
        // 100 %.
        double cpuPercent = totalSeconds > 0
            ? System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / totalSeconds * 100.0 : 0;
        if (player.DecoderError != null)
            Log("video decoder error: " + player.DecoderError.Message);
        if (pump?.Error != null)
            Log("audio thread error: " + pump.Error.Message);
        // Fixed CultureInfo on every interpolated number in the final report: the harnesses
        // regex these lines and a comma decimal point from the host locale would not parse.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var p = board.Player;
        Log("---- run summary ----"); Log($"ran {totalSeconds.ToString("0.0", ci)} s; machine time {(board.NowPs / 1e12).ToString("0.0", ci)} s, {board.Main.Cycles.ToString(ci)} 6809 cycles, {board.Fields.ToString(ci)} fields, catch-up limit hit {lagResets.ToString(ci)}x");
        Log($"player: {p.SearchCount.ToString(ci)} searches ({p.FailedSearchCount.ToString(ci)} failed), {p.PlayCount.ToString(ci)} PLAY; watchdog writes {board.Watchdog.ToString(ci)}; unmapped board accesses {board.UnmappedAccesses.ToString(ci)}");
        foreach (string access in board.UnmappedLog)
            Log($"  unmapped {access}");
        Log($"picture: late {player.LateFrames.ToString(ci)}, skipped {player.SkippedFrames.ToString(ci)}; overlay renders {overlayRenders.ToString(ci)}");
        // Peak is shown as a share of full scale. For example, 16384 is 50 %.
        if (pump != null) Log($"audio: underruns {pump.Underruns.ToString(ci)}, chunks {pump.Chunks.ToString(ci)}, smallest queue {(pump.MinQueuedSeconds * 1000).ToString("0", ci)} ms, re-syncs {disc.Feeder.Resyncs.ToString(ci)}, largest drift {(disc.Feeder.MaxDriftSeconds * 1000).ToString("0", ci)} ms, peak {(pump.Peak * 100.0 / 32768).ToString("0", ci)} %");
        Log($"cpu: {cpuPercent.ToString("0.0", ci)} % of one core; managed allocation {allocationMb.ToString("0.00", ci)} MB/s; long loop iterations {longIterations.ToString(ci)}, scheduler stalls {schedulerStalls.ToString(ci)}");
        // The pump is disposed first because it writes into audioOut.
        pump?.Dispose();
        audioOut?.Dispose();
        return 0;

        // Returns true only for Quit; restart and fullscreen are handled in place.
        bool Handle(in PlatformEvent e)
        {
            if (e.Kind is PlatformEventKind.Exposed or PlatformEventKind.Resized)
                dirty = true;
            switch (front.Process(in e))
            {
                case FrontAction.Quit:
                    return true;
                case FrontAction.Restart:
                    // The switches are committed before the reset so the fresh boot reads them.
                    dips?.Commit();                            // a listed board's switches stick across restarts: the new boot reads them
                    board.Reset();
                    dirty = true;
                    break;
                case FrontAction.ToggleFullscreen:
                    display.Fullscreen = !display.Fullscreen;
                    SessionSettings.FullscreenIs(menu, display.Fullscreen);
                    dirty = true;
                    break;
            }
            return false;
        }
    }

    /// <summary>
    /// Renders the character map into the overlay canvas. With the SHOOT sign on, the sign is
    /// written into <paramref name="mapScratch"/>, a copy of the map; the board keeps the real bytes.
    /// </summary>
    private static void RenderOverlay(BadlandsBoard board, IOverlayCanvas canvas, int scale, bool shootSign, byte[] mapScratch)
    {
        // mapScratch is 2048 bytes, so a longer character map would make CopyTo throw. The sign's
        // last byte at 0x758 fits.
        ReadOnlySpan<byte> map = board.CharacterMap;
        if (shootSign && board.ShootWindowOpen)
        {
            // The SHOOT! sign at character-map offset 0x753, each letter minus 20H.
            map.CopyTo(mapScratch);
            for (int i = 0; i < "SHOOT!".Length; i++)
                mapScratch[0x753 + i] = (byte)("SHOOT!"[i] - 0x20);
            // The board's own map is never written; only the copy carries the sign.
            map = mapScratch;
        }
        board.Video.RenderRgba(map, canvas.Pixels, scale);
        canvas.MarkDirty();
    }

    private static string ArcadeName(int code) => code switch
    {
        0 => "up",
        2 => "down",
        1 => "left",
        3 => "right",
        6 or 22 => "shoot",
        4 => "start",
        23 => "pass",
        9 => "coin 1",
        10 => "coin 2",
        14 => "service",
        19 => "pause",
        _ => $"code {code}",
    };

    private void OnArcade(BadlandsBoard board, int code, bool down)
    {
        if (_o.Verbose)
            Log($"input: {ArcadeName(code)} {(down ? "down" : "up")} (disc frame {board.Player.CurrentFrame})");
        switch (code)
        {
            // Two input codes both map to Shoot.
            case 6 or 22: board.SetInput(BadlandsInput.Shoot, down); break;
            case 4: board.SetInput(BadlandsInput.Start, down); break;
            case 23: board.SetInput(BadlandsInput.Pass, down); break;
            case 9: board.SetInput(BadlandsInput.Coin1, down); break;
            case 10: board.SetInput(BadlandsInput.Coin2, down); break;
            case 14: board.SetInput(BadlandsInput.Service, down); break;
            case 19:
                // Pause acts on the press only; the release is ignored.
                if (down) _pauseToggle = true;
                break;
        }
        // The stick directions drive nothing on this board.
    }

    private void SaveScreenshot(
        DiscVideoPlayer player,
        IDisplay display,
        VideoInfo info,
        double aspect,
        bool squelched,
        ref byte[]? buffer,
        double elapsed,
        int index,
        BadlandsBoard board)
    {
        IOverlayCanvas canvas = display.Overlay;
        int height = info.Height;
        // The shot is stretched to the display aspect at the video's height. For example, a
        // 480-line video at 4:3 gives 640×480.
        int width = (int)Math.Round(height * aspect);
        // The buffer is allocated on the first shot and reused; its size depends only on info and
        // aspect, which are fixed for the run.
        buffer ??= new byte[width * height * 3];

        // The picture under the overlay is the current video frame, or black while the board
        // squelches the video, as the window shows it.
        VideoFrame? shown = null;
        try
        {
            // While squelched, shown stays null and the composite has black under the overlay.
            if (!squelched) player.TryGetCurrentFrame(out shown);
            if (shown != null)
                Compositor.Compose(shown.Y, shown.U, shown.V, shown.Width, shown.Height,
                    canvas.Pixels, canvas.Width, canvas.Height, width, height, buffer);
            else
                Compositor.Compose(default, default, default, 0, 0,
                    canvas.Pixels, canvas.Width, canvas.Height, width, height, buffer);

            string path = Path.Combine(_o.ScreenshotDirectory!,
                string.Create(System.Globalization.CultureInfo.InvariantCulture, $"shot_{index:000}_{elapsed:000.0}s.png"));
            File.WriteAllBytes(path, PngEncoder.Encode(width, height, buffer, 3));
            Log($"screenshot {Path.GetFileName(path)} (disc frame {board.Player.CurrentFrame}, shown video frame {shown?.Number.ToString() ?? "none"}, {(squelched ? "search blanking" : "video")})");
        }
        finally
        {
            // The frame taken for the shot is released even if encoding or writing fails.
            shown?.Dispose();
        }
    }
}
