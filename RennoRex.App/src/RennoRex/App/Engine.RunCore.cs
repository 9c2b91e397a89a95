/*
 * Runs one Singe-script session from start to finish. It finds the disc video and the optional
 * audio from the frame file, then opens the window, the script fonts (falling back to
 * BlockTextFont), the audio output and pump, the disc service, the input chain and the script
 * host. The loop drains real and injected events through HandleEvent, updates the pause gate and
 * the disc, and ticks the script once per disc frame, or at the frame rate while no frames arrive.
 * It uploads each new picture, takes timed screenshots, and presents when something is dirty or at
 * least four times a second. On exit it shuts the script down, disposes the pump before reading
 * its counters, fills the run stats, then cleans up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Disc;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.App.Rom;
using RennoRex.Platform;
using RennoRex.Singe;
using RennoRex.Video;

namespace RennoRex.App;

public sealed partial class Engine
{
    /// <summary>
    /// The Singe session proper: the disc, the window, the sound, the inputs and the script, then
    /// one loop that polls the window, runs the script's callbacks and shows the disc picture with
    /// the overlay over it, until the script or the player quits or <c>--max-seconds</c> ends it.
    /// </summary>
    private int RunCore(string script, string frameFile, string root, string sdlDirectory, string ttfDirectory,
        string writeDirectory, InjectSchedule schedule, RunStats stats)
    {
        // DiscLocation uses both the frame file's path and its parsed contents to find the video,
        // optional audio, index, base path and first disc frame.
        var dump = FrameFile.Load(frameFile);
        var location = DiscLocation.Locate(frameFile, dump);
        // Only the video is required; a missing audio file leaves AudioPath null and the run
        // continues without disc sound.
        if (!File.Exists(location.VideoPath))
        {
            Console.Error.WriteLine("Video file not found: " + location.VideoPath);
            return ExitCodes.MissingFiles;
        }
        Log($"script {Path.GetFileName(script)}, root {root}; disc video {Path.GetFileName(location.VideoPath)} (first disc frame {location.StartFrame})"
            + (location.AudioPath is null ? "; no audio file" : $"; audio {Path.GetFileName(location.AudioPath)}"));

        // The index cache sits under the write folder when there is one, as the ROM games keep it.
        string indexCache = writeDirectory != null
            ? Path.Combine(writeDirectory, "index-cache")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace", "index-cache");
        IFrameSource video = DiscOpener.Open(location.VideoPath, location.IndexPath, indexCache, Log);
        if (_o.Fps != null)
        {
            // The wrapper replaces video, so info, the frame period and the player all see the
            // --fps rate rather than the file's.
            video = new RateOverrideSource(video, DiscOpener.ParseRate(_o.Fps));
        }
        VideoInfo info = video.Info;
        // A 4:3 display ratio gives 1.333, which sizes the window width and is passed to the
        // display and screenshots.
        double aspect = (double)info.DisplayAspectRatio.Num / info.DisplayAspectRatio.Den;
        Log($"video {info.Width}x{info.Height} {info.FrameRate.ToDouble():0.###} fps, {info.FrameCount} frames, aspect {aspect:0.###}");

        // With no explicit width the height is 480 times --window-scale, at least 120, and the
        // width follows the aspect; scale 1.5 at 4:3 gives 720 by 960. An explicit width takes the
        // height as given.
        int windowHeight = _o.WindowWidth > 0 ? _o.WindowHeight : Math.Max(120, (int)Math.Round(480 * _o.WindowScale));
        int windowWidth = _o.WindowWidth > 0 ? _o.WindowWidth : (int)Math.Round(windowHeight * aspect);
        var player = new DiscVideoPlayer(video);
        using IDisplay display = PlatformFactory.CreateDisplay(new DisplayOptions
        {
            Title = "ACE - " + Path.GetFileNameWithoutExtension(script),
            WindowWidth = windowWidth,
            WindowHeight = windowHeight,
            Fullscreen = _o.Fullscreen,
            ShowCursor = _o.ShowCursor,
            VSync = _o.VSync,
            DisplayAspect = aspect,
            // A Singe overlay is half the video size unless --overlay-size says otherwise.
            OverlayWidth = _o.OverlayWidth > 0 ? _o.OverlayWidth : info.Width / 2,
            OverlayHeight = _o.OverlayHeight > 0 ? _o.OverlayHeight : info.Height / 2,
            NativeLibraryDirectory = sdlDirectory,
        });
        Log("SDL3: " + PlatformLibrary.LoadedFrom);

        // The script's fonts: TrueType through SDL3_ttf, else the built-in block font at about the
        // asked size. Every font opened is closed by Cleanup.
        var fonts = new List<ITextFont>();
        // Decided once; every later LoadFont call reads it to choose between SDL3_ttf and the
        // block font.
        bool ttf = SdlTtf.TryInit(ttfDirectory, sdlDirectory);
        // Only the first line of the init error is logged, with trailing colons and spaces
        // trimmed.
        if (!ttf) Log("fonts: SDL3_ttf is not available (" + SdlTtf.InitError?.Split('\n')[0].TrimEnd(':', ' ') + "); scripts' text uses the built-in block font");
        ITextFont LoadFont(string path, double size)
        {
            // A missing file yields null for the script, while a TrueType file that fails to open
            // falls back to the block font at the same size.
            if (!File.Exists(path)) return null;
            ITextFont font = ttf ? SdlTtf.Open(path, size, out _) : null;
            font ??= new BlockTextFont(size);
            // Block fonts are tracked too, so Cleanup gets every font handed out.
            fonts.Add(font);
            return font;
        }
        var overlay = new OverlayService(display.Overlay, display.SetOverlaySize, info.Width, info.Height, LoadFont, Log);
        ShowLoading(display, overlay, script);

        IAudioOut audioOut = null;
        if (!_o.NoAudio)
        {
            try
            {
                // 48000 Hz is also the rate given to DiscAudio, DiscService and SoundMixer below,
                // which all feed this output.
                audioOut = PlatformFactory.CreateAudio(new AudioOptions { SampleRate = 48000, Channels = 2, NativeLibraryDirectory = sdlDirectory });
                audioOut.Volume = (float)_o.Volume;
                string tap = Environment.GetEnvironmentVariable("ACE_DEBUG_WAV");
                // A non-empty ACE_DEBUG_WAV wraps the output, so the WAV tap sits outermost and is
                // what the pump, the menu volume and Cleanup use.
                if (!string.IsNullOrEmpty(tap)) audioOut = new WavTapAudioOut(audioOut, tap);
            }
            catch (PlatformException e)
            {
                // audioOut stays null, which skips disc audio and the pump and passes false as the
                // menu's first Configure flag.
                Log("WARNING: no audio device (" + e.Message + "); running silent");
            }
        }
        DiscAudio discAudio = null;
        if (location.AudioPath != null && audioOut != null)
        {
            // The filter catches only data, format, I/O and access errors; any other exception
            // still ends the run.
            try { discAudio = DiscAudio.Open(location.AudioPath, 48000); }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
            {
                Log("WARNING: disc audio not available: " + e.Message);
            }
        }

        var mixer = new SoundMixer(48000, 16);
        // The offset is converted to seconds: 120 ms becomes 0.12.
        using var disc = new DiscService(player, discAudio, location.StartFrame, location.BasePath, 48000, _o.AudioOffsetMs / 1000.0, Log);
        // The script's channel 1 is the track's right channel unless --no-swap-disc-channels, and
        // one channel alone gets the --disc-gain boost.
        disc.Feeder.SwapChannels = _o.SwapDiscChannels;
        disc.Feeder.SingleChannelGainDb = _o.DiscGainDb;
        AudioPump pump = null;
        if (audioOut != null)
        {
            // Created only when there is an output; stats and shutdown later check pump for null.
            pump = new AudioPump(audioOut, disc.Feeder, mixer);
            pump.Start();
        }

        var input = new InputService();
        // Bindings resolved from the options win; otherwise the default table for singe is used.
        BindingTable bindings = _o.ResolvedBindings ?? BindingTable.Default("singe");
        // The pause key turns the player's pause in the gate (the script still gets its code); the
        // gate alone holds the disc, for the pause key and the menu alike.
        var pauseGate = new PauseGate();
        // On a Pause press the gate toggles first and the code is still raised, so the script also
        // sees Pause; releases pass straight through.
        var mapper = new InputMapper(code => { if (code == ArcadeCode.Pause) pauseGate.ToggleUser(); input.RaisePressed(code); },
            input.RaiseReleased, bindings, Log);
        var front = new InputFront(bindings, mapper, Log);
        var menuLayer = new MenuLayer(front.Menu, ttfDirectory, sdlDirectory, _o.UiFont);
        front.Menu.Configure(audioOut != null, true, false);
        // The volume callback checks audioOut itself, because the output may be missing.
        SessionSettings.Begin(front.Menu, _o.Volume, display.Fullscreen, v => { if (audioOut != null) audioOut.Volume = (float)v; });

        // The host is told not to handle the pause key, since the PauseGate above toggles the
        // pause; writes are redirected to writeDirectory.
        var host = new SingeHost(new SingeServices
        {
            Disc = disc,
            Overlay = overlay,
            Sound = mixer,
            Clock = new RennoRex.Singe.StopwatchClock(),
            Input = input,
        }, new SingeHostOptions
        {
            ResourceRoot = root,
            IoWriteRedirectDirectory = writeDirectory,
            DebugPrint = text => Log("script: " + text),
            Log = Log,
            HostHandlesPauseKey = false,
        });
        // Only counts errors; a script error does not stop the loop.
        host.ScriptError += (where, message) => stats.ScriptErrors++;
        Log("script: loading " + script);
        LuaResult loaded = host.LoadScriptFile(script);
        // A load failure still runs Cleanup with the same objects as a normal shutdown, then
        // disposes the host and returns RuntimeFailure.
        if (!loaded.Ok)
        {
            Console.Error.WriteLine("Error: script " + Path.GetFileName(script) + ": " + loaded.Error);
            Cleanup(host, pump, audioOut, fonts, display);
            host.Dispose();
            return ExitCodes.RuntimeFailure;
        }
        // A script that names its game (singeSetGameName) gets that name in the title bar.
        if (!string.IsNullOrEmpty(host.GameName)) display.Title = "ACE - " + host.GameName;

        var clock = MonotonicClock.Instance;
        // runStart is the zero for elapsed, which times --max-seconds, injected events, the pacer
        // and screenshots.
        long runStart = clock.Ticks;
        long lastPresent = 0;
        // dirty starts true so the first pass presents the loading state.
        bool dirty = true, quit = false, firstPicture = false;
        int shownFrame = -1, shotIndex = 0;
        // Without a screenshot folder, MaxValue means elapsed never reaches a shot.
        double nextShot = _o.ScreenshotDirectory != null ? _o.ScreenshotEverySeconds : double.MaxValue;
        if (_o.ScreenshotDirectory != null) Directory.CreateDirectory(_o.ScreenshotDirectory);
        byte[] shotBuffer = null;
        // The allocation and per-generation GC baselines make the end-of-run figures cover only
        // the session.
        long allocatedAtStart = GC.GetTotalAllocatedBytes(false);
        var gcAtStart = (GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));
        // Zero marks that no pass has ended yet, so the first pass cannot count as a stall.
        long loopEnd = 0;
        // nextPacerTick starts at 0, so the first pass without a disc frame ticks the script at
        // once.
        double framePeriod = info.FramePeriodSeconds, nextPacerTick = 0;

        // Returns true when the event should end the run; it serves both window events and
        // injected ones, and it writes dirty directly.
        bool HandleEvent(in PlatformEvent e)
        {
            if (e.Kind is PlatformEventKind.Resized or PlatformEventKind.Exposed) dirty = true;
            // The mouse goes to the script in overlay pixels while the game runs.
            if (e.Kind == PlatformEventKind.MouseMove && !front.MenuOpen
                && display.TryWindowToOverlay(e.X, e.Y, out float ox, out float oy))
            {
                // Moves that land outside the overlay are dropped; only the position is converted,
                // and the deltas pass as given.
                input.RaiseMouseMoved((int)ox, (int)oy, (int)e.DeltaX, (int)e.DeltaY);
            }
            // Read before Process, so the quit-key rule uses the menu state from before this
            // event.
            bool inMenu = front.MenuOpen;
            switch (front.Process(in e))
            {
                // A script that called keyboardCatchQuit(true) gets the quit key as its quit code;
                // the menu's Quit and closing the window still quit.
                case FrontAction.Quit when host.KeyboardCatchQuit && e.Kind == PlatformEventKind.KeyDown && !inMenu:
                    // Matched before the plain Quit case; a catching script gets a Quit code
                    // instead of the run ending.
                    input.RaisePressed(ArcadeCode.Quit);
                    break;
                case FrontAction.Quit:
                    return true;
                case FrontAction.ToggleFullscreen:
                    display.Fullscreen = !display.Fullscreen;
                    SessionSettings.FullscreenIs(front.Menu, display.Fullscreen);
                    dirty = true;
                    break;
            }
            return false;
        }

        Log("running");
        while (!quit)
        {
            long now = clock.Ticks;
            // A stall is a gap of over 1/15 s between the end of one pass and the start of the
            // next; with a 1,000,000-tick clock, that is more than 66,666 ticks.
            if (loopEnd != 0 && now - loopEnd > clock.TicksPerSecond / 15) stats.Stalls++;
            double elapsed = clock.SecondsBetween(runStart, now);
            // A MaxSeconds of 0 or less sets no limit.
            if (_o.MaxSeconds > 0 && elapsed >= _o.MaxSeconds)
            {
                Log("--max-seconds reached");
                break;
            }
            while (display.TryPollEvent(out PlatformEvent platformEvent))
            {
                // Every pending event is drained even after one asks to quit; the pass ends at the
                // check below.
                if (HandleEvent(in platformEvent)) quit = true;
            }
            // Takes only the injected events whose time is at or before elapsed, so the schedule
            // plays back in run time.
            while (schedule.TryTake(elapsed, out InjectEvent injected))
            {
                PlatformEvent injectedEvent = injected.ToPlatformEvent();
                Log("inject: " + (injected.PadButton < 0 ? $"key {injected.Scancode}" : $"pad button {injected.PadButton}") + " " + (injected.Down ? "down" : "up"));
                if (HandleEvent(in injectedEvent)) quit = true;
            }
            front.Update();
            // A quit ends the pass before the pause gate, disc or script run again.
            if (quit) break;
            // Update reports a change only, so the disc hears of it and the log line is written
            // once per pause or resume.
            if (pauseGate.Update(front.MenuOpen, now))
            {
                disc.SetHostPaused(pauseGate.Paused);
                Log(front.MenuOpen ? "paused (menu)" : pauseGate.Paused ? "paused" : "resumed");
            }

            disc.Update();
            int frameEvents = 0;
            while (disc.TryTakeFrame(out _)) frameEvents++;
            stats.VideoFrameEvents += frameEvents;
            // The script ticks once a disc frame: with every frame the disc reports (the ones
            // past the first in one pass are caught up), and at the frame rate while the picture
            // stands still.
            int ticks = frameEvents;
            if (ticks > 0)
            {
                // One frame is the normal tick and the rest are catch-up: 3 frames give 2. The
                // pacer is pushed one period out so it does not fire right after real frames.
                stats.CatchUpTicks += ticks - 1;
                nextPacerTick = elapsed + framePeriod;
            }
            else if (elapsed >= nextPacerTick)
            {
                ticks = 1;
                stats.PacerTicks++;
                // Math.Max stops a backlog after the loop fell behind. At 30 fps with
                // nextPacerTick 1.0 and elapsed 1.2, the next becomes max(1.033, 1.2) = 1.2: one
                // tick per pass, not six at once.
                nextPacerTick = Math.Max(nextPacerTick + framePeriod, elapsed);
            }
            // The menu holds the script as well; the pause key holds the disc alone.
            for (int t = 0; t < ticks && !front.MenuOpen; t++)
            {
                // Queued inputs and sound completions reach the script, then its overlay update.
                long tickStart = clock.Ticks;
                // Ticks skipped while the menu is open are lost rather than owed, because ticks is
                // recomputed every pass.
                CallbackResult update = host.Tick();
                stats.Ticks++;
                // A slow tick is one script tick taking longer than a frame period, such as over
                // 33 ms at 30 fps.
                if (clock.SecondsBetween(tickStart, clock.Ticks) > framePeriod) stats.SlowTicks++;
                // The overlay is marked for presenting only when the callback ran and reported a
                // change.
                if (update.Called && update.OverlayChanged) dirty = true;
            }
            if (host.QuitRequested)
            {
                Log("the script asked to quit");
                break;
            }

            if (player.TryGetCurrentFrame(out VideoFrame frame))
            {
                // A standing picture keeps its number, so it is uploaded once, however many passes
                // show it.
                if (frame.Number != shownFrame)
                {
                    display.SubmitI420(frame.Width, frame.Height, frame.Y, frame.YStride, frame.U, frame.UStride, frame.V, frame.VStride);
                    shownFrame = frame.Number;
                    stats.PictureUploads++;
                    dirty = true;
                    if (!firstPicture)
                    {
                        firstPicture = true;
                        Log($"first disc picture {frame.Number}");
                    }
                }
                // Every frame taken is disposed, whether it was uploaded or not.
                frame.Dispose();
            }

            if (elapsed >= nextShot)
            {
                // Advanced by the interval from the last due time, not from now: with shots every
                // 5 s they fall at 5, 10 and 15, and a late save is made up one per pass.
                nextShot += _o.ScreenshotEverySeconds;
                // The shot buffer is passed by ref so a buffer made once is reused for later
                // shots.
                SaveScreenshot(player, overlay.Canvas, info, aspect, ref shotBuffer, elapsed, ++shotIndex);
                if (front.MenuOpen) menuLayer.SaveShot(_o.ScreenshotDirectory, shotIndex, elapsed);
            }
            if (menuLayer.Sync(display)) dirty = true;
            // Presents anything dirty, and otherwise at least every quarter second, so the window
            // stays refreshed with no changes.
            if (dirty || now - lastPresent > clock.TicksPerSecond / 4)
            {
                display.Present();
                stats.Presents++;
                lastPresent = now;
                dirty = false;
            }
            long iterationEnd = clock.Ticks;
            // Measures this pass alone, from its start to now, unlike the stall check between
            // passes.
            if (iterationEnd - now > clock.TicksPerSecond / 15) stats.LongIterations++;
            loopEnd = iterationEnd;
            // Yields the CPU between passes; the actual sleep can exceed 1 ms, depending on the OS
            // timer.
            Thread.Sleep(1);
        }

        Log("shutting down");
        host.Shutdown();
        stats.Seconds = clock.SecondsBetween(runStart, clock.Ticks);
        stats.VideoLate = player.LateFrames;
        stats.VideoSkipped = player.SkippedFrames;
        stats.SoundsPlayed = mixer.SoundsPlayed;
        stats.AudioResyncs = disc.Feeder.Resyncs;
        stats.AudioMaxDrift = disc.Feeder.MaxDriftSeconds;
        if (pump != null)
        {
            // Disposed before its counters and Error are read, so they hold their final values.
            pump.Dispose();
            stats.AudioUnderruns = pump.Underruns;
            stats.AudioChunks = pump.Chunks;
            stats.AudioLoudChunks = pump.LoudChunks;
            stats.AudioMinQueued = pump.MinQueuedSeconds;
            stats.AudioPeak = pump.Peak;
            if (pump.Error != null) Log("audio thread error: " + pump.Error.Message);
        }
        if (player.DecoderError != null) Log("video decoder error: " + player.DecoderError.Message);
        // Guards against dividing by a zero run time.
        if (stats.Seconds > 0)
        {
            // TotalProcessorTime counts the whole process across all cores, so 3 s of CPU over a 2
            // s run reads 150.
            stats.CpuPercent = Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds / stats.Seconds * 100;
            // Bytes are divided by 1048576, so the rate is in MiB per second.
            stats.AllocatedMBPerSecond = (GC.GetTotalAllocatedBytes(false) - allocatedAtStart) / 1048576.0 / stats.Seconds;
        }
        // Each generation's count is the difference from the tuple taken before the loop.
        stats.Gen0 = GC.CollectionCount(0) - gcAtStart.Item1;
        stats.Gen1 = GC.CollectionCount(1) - gcAtStart.Item2;
        stats.Gen2 = GC.CollectionCount(2) - gcAtStart.Item3;
        PrintStats(stats, pump != null, host);
        Cleanup(host, pump, audioOut, fonts, display);
        host.Dispose();
        return ExitCodes.Ok;
    }

    /// <summary>
    /// A script font drawn with the built-in block font, for when SDL3_ttf cannot be had: one dot
    /// of the 5x7 glyphs is a square of about an eighth of the asked point size.
    /// </summary>
    private sealed class BlockTextFont : ITextFont
    {
        private readonly int _scale;

        /// <summary>
        /// One dot is about an eighth of the size, with a minimum of 1. Math.Round rounds to even,
        /// so 12 gives 2, 20 gives 2, 24 gives 3 and 3 gives 1.
        /// </summary>
        public BlockTextFont(double size) => _scale = Math.Max(1, (int)Math.Round(size / 8));

        public RgbaBitmap Render(string text, byte r, byte g, byte b, bool hard)
        {
            int width = BlockFont.Width(text, _scale), height = BlockFont.Height(_scale);
            // Text with no width, such as an empty string, yields null instead of a zero-size
            // bitmap.
            if (width <= 0) return null;
            // Each call draws into a fresh canvas sized to the text and returns a copy of its
            // pixels.
            var canvas = new OverlayCanvas(width, height);
            BlockFont.Draw(canvas, text, 0, 0, _scale, new Rgba(r, g, b, 255));
            return new RgbaBitmap(width, height, canvas.Pixels.ToArray());
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
