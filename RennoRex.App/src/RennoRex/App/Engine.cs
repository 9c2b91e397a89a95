/*
 * Runs one game session. Run first checks that the script and frame file exist and works out the
 * game root directory, looking for an enclosing "singe" folder when none is given. It then parses
 * the inject schedule, can point the Lua library path at a chosen directory, and sets a per-game
 * write directory unless game writes are allowed. While RunCore runs, the Windows timer resolution
 * is raised to 1 ms, and expected exceptions are mapped to exit codes. RunStats collects the
 * counters that PrintStats formats. The other helpers draw a loading screen and save composited
 * screenshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using RennoRex.App.Input;
using RennoRex.Platform;
using RennoRex.Singe;
using RennoRex.Video;

namespace RennoRex.App;

/// <summary>
/// What a run actually did, printed when <c>--stats</c> asks: the shape of the run more than the
/// raw rate, which a human cannot judge without knowing what the numbers were measured against.
/// </summary>
public sealed class RunStats
{
    public double Seconds;
    public long Ticks;
    public long PacerTicks;
    public long CatchUpTicks;
    public long SlowTicks;
    public long Stalls;
    public long LongIterations;
    public long PictureUploads;
    public long Presents;
    public long VideoLate;
    public long VideoSkipped;
    public long VideoFrameEvents;
    public long AudioUnderruns;
    public long AudioResyncs;
    public long AudioChunks;
    public long SoundsPlayed;
    /// <summary>
    /// Both values are in seconds. PrintStats multiplies them by 1000 to show milliseconds, so
    /// 0.045 prints as "45 ms".
    /// </summary>
    public double AudioMinQueued;
    public double AudioMaxDrift;
    public long AudioLoudChunks;
    /// <summary>
    /// This is on a signed 16-bit sample scale. PrintStats divides it by 32768, so a peak of 16384
    /// prints as 50 %.
    /// </summary>
    public int AudioPeak;
    public double CpuPercent;
    public int ScriptErrors;
    public double AllocatedMBPerSecond;
    public int Gen0;
    public int Gen1;
    public int Gen2;
}

/// <summary>
/// The whole session: the laserdisc player and its Lua scripts, the overlay it draws, the sound,
/// the cabinet inputs and the front-end menu.
/// </summary>
public sealed partial class Engine
{
    private readonly AppOptions _o;

    /// <summary>
    /// Sets the system timer resolution in milliseconds. Run calls it with 1 and always pairs it
    /// with timeEndPeriod in a finally block.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint timeBeginPeriod(uint ms);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint timeEndPeriod(uint ms);

    /// <summary>
    /// Captured when the Engine is constructed, so every Log timestamp counts seconds from that
    /// moment.
    /// </summary>
    private readonly long _startTicks = Stopwatch.GetTimestamp();

    public Engine(AppOptions options)
    {
        _o = options;
    }

    private void Log(string message)
    {
        // Converts raw Stopwatch ticks to seconds. The format pads to width 7, so 1.5 seconds
        // prints as "[  1.500]".
        double elapsed = (double)(Stopwatch.GetTimestamp() - _startTicks) / Stopwatch.Frequency;
        Console.WriteLine($"[{elapsed,7:0.000}] {message}");
    }

    /// <summary>
    /// Walks up from the script's own directory, checking that directory first. It returns the
    /// parent of the first folder named "singe" (in any case) that has a parent. For example,
    /// C:\games\singe\foo\foo.singe gives C:\games. If no such folder exists, it returns the
    /// script's directory.
    /// </summary>
    public static string DeriveRoot(string scriptFullPath)
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(scriptFullPath) ?? ".");

        for (var current = dir; current != null; current = current.Parent)
        {
            if (current.Name.Equals("singe", StringComparison.OrdinalIgnoreCase) && current.Parent != null)
            {
                return current.Parent.FullName;
            }
        }

        return dir.FullName;
    }

    /// <summary>
    /// Runs the session and returns the exit code: <c>0</c> clean, <c>3</c> for a script, frame
    /// file or Lua library that cannot be found, <c>2</c> for bad options.
    /// </summary>
    public int Run()
    {
        // Both paths are made absolute against the current directory before checking, so the error
        // messages show the full path.
        string script = Path.GetFullPath(_o.ScriptPath);
        string frameFile = Path.GetFullPath(_o.FrameFilePath);
        if (!File.Exists(script))
        {
            Console.Error.WriteLine("Script not found: " + script);
            return ExitCodes.MissingFiles;
        }
        if (!File.Exists(frameFile))
        {
            Console.Error.WriteLine("Frame file not found: " + frameFile);
            return ExitCodes.MissingFiles;
        }

        // An explicit root option takes precedence over the one derived from the script's
        // location.
        string root = _o.RootDirectory != null ? Path.GetFullPath(_o.RootDirectory) : DeriveRoot(script);
        string sdlDirectory = _o.SdlDirectory != null ? Path.GetFullPath(_o.SdlDirectory) : null;
        string ttfDirectory = _o.TtfDirectory != null ? Path.GetFullPath(_o.TtfDirectory) : null;
        string gameName = Path.GetFileNameWithoutExtension(script);

        InjectSchedule schedule;
        try
        {
            // A malformed --inject value throws FormatException here. It is reported and ends the
            // run with BadArguments before anything else is set up.
            schedule = InjectSchedule.Parse(_o.Inject);
        }
        catch (FormatException ex)
        {
            Console.Error.WriteLine("--inject: " + ex.Message);
            return ExitCodes.BadArguments;
        }

        string luaDirectory = _o.LuaDirectory;
        if (luaDirectory != null)
        {
            string lua = Path.Combine(Path.GetFullPath(luaDirectory), LuaNative.FileName);
            if (!File.Exists(lua))
            {
                Console.Error.WriteLine(LuaNative.FileName + " not found in " + luaDirectory);
                return ExitCodes.MissingFiles;
            }
            // The library's full path is published through this process environment variable
            // before RunCore starts, so code that reads it later in the run sees it.
            Environment.SetEnvironmentVariable("RENNOREX_LUA51", lua);
        }

        string writeDirectory = null;
        // When game writes are not allowed, writes are sent to the --write directory or to
        // LocalApplicationData\ace\saved\<script name>. CreateDirectory does nothing if the
        // directory already exists. When writes are allowed, null is passed on instead.
        if (!_o.AllowGameWrites)
        {
            writeDirectory = _o.WriteDirectory != null
                ? Path.GetFullPath(_o.WriteDirectory)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace", "saved", gameName);
            Directory.CreateDirectory(writeDirectory);
        }

        try
        {
            // On systems without winmm the DllNotFoundException is ignored, and the run continues
            // at the default timer resolution.
            timeBeginPeriod(1u);
        }
        catch (DllNotFoundException)
        {
        }

        var stats = new RunStats();
        int code = ExitCodes.Ok;
        try
        {
            code = RunCore(script, frameFile, root, sdlDirectory, ttfDirectory, writeDirectory, schedule, stats);
        }
        catch (Exception ex) when (ExitCodes.IsExpected(ex))
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            code = ExitCodes.Classify(ex);
        }
        finally
        {
            try
            {
                timeEndPeriod(1u);
            }
            catch (DllNotFoundException)
            {
            }
        }

        return code;
    }

    /// <summary>
    /// Disposes the audio pump, then the audio output, then each font in the list. The fonts list
    /// must not be null, because the foreach loop would throw on it.
    /// </summary>
    private void Cleanup(SingeHost host, AudioPump pump, IAudioOut audioOut, List<ITextFont> fonts, IDisplay display)
    {
        pump?.Dispose();
        if (audioOut != null)
        {
            audioOut.Dispose();
        }
        foreach (ITextFont font in fonts)
        {
            font.Dispose();
        }
    }

    private void PrintStats(RunStats s, bool audio, SingeHost host)
    {
        // Invariant culture keeps decimal points as "." whatever the machine's locale.
        CultureInfo inv = CultureInfo.InvariantCulture;
        Log("---- run summary ----");
        Log(string.Create(inv, $"ran {s.Seconds:0.0} s, {s.Ticks} script ticks ({s.PacerTicks} at the frame rate while the picture stood still, {s.CatchUpTicks} caught up, {s.SlowTicks} slower than a frame)"));
        Log(string.Create(inv, $"picture: {s.VideoFrameEvents} frames reported, {s.PictureUploads} uploaded, {s.Presents} presents, late {s.VideoLate}, skipped {s.VideoSkipped}"));
        // The two audio lines are printed only when the caller says audio was in use.
        if (audio)
        {
            Log(string.Create(inv, $"audio: underruns {s.AudioUnderruns}, chunks {s.AudioChunks}, smallest queue {s.AudioMinQueued * 1000d:0} ms, re-syncs {s.AudioResyncs}, largest drift {s.AudioMaxDrift * 1000d:0} ms, sounds played {s.SoundsPlayed}"));
            Log(string.Create(inv, $"audio level: {s.AudioLoudChunks} of {s.AudioChunks} chunks carried sound, peak {s.AudioPeak * 100d / 32768d:0} % of full scale"));
        }
        Log(string.Create(inv, $"cpu: {s.CpuPercent:0.0} % of one core; script errors {s.ScriptErrors}"));
        Log(string.Create(inv, $"managed allocation {s.AllocatedMBPerSecond:0.00} MB/s, GC runs gen0/1/2 {s.Gen0}/{s.Gen1}/{s.Gen2}; long loop iterations {s.LongIterations}, scheduler stalls {s.Stalls}"));
    }

    /// <summary>Draw a loading message into the black letterbox; nothing else is loaded yet.</summary>
    private void ShowLoading(IDisplay display, OverlayService overlay, string script)
    {
        try
        {
            // Takes the first .ttf file found next to the script. Which file comes first depends
            // on the file system's enumeration order.
            string fontPath = Directory.EnumerateFiles(Path.GetDirectoryName(script) ?? ".", "*.ttf").FirstOrDefault();
            if (fontPath != null)
            {
                int font = overlay.LoadFont(fontPath, 16d);
                // Only a positive handle is treated as a successfully loaded font. Otherwise
                // nothing is drawn.
                if (font > 0)
                {
                    overlay.SelectFont(font);
                    overlay.SetFontQuality(1);
                    overlay.SetForeground(255, 255, 0);
                    overlay.Clear();
                    string text = "LOADING";
                    int width = overlay.GetSpriteWidth(overlay.TextToSprite(text));
                    // Centres the text horizontally. For example, a 320-wide overlay with text 80
                    // wide puts it at x = 120. Subtracting 8 from half the height centres the
                    // 16-point line vertically.
                    overlay.PrintText((overlay.Width - width) / 2d, overlay.Height / 2d - 8d, text);
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
        // Presents even when no font was found or file access failed, so the black screen still
        // appears.
        display.Present();
    }

    /// <summary>
    /// One named picture. It is rendered at the display's own aspect ratio, not an assumed 4:3,
    /// and the disc frame is the one actually on screen when it is taken.
    /// </summary>
    private void SaveScreenshot(DiscVideoPlayer player, IOverlayCanvas canvas, VideoInfo info, double aspect, ref byte[] buffer, double elapsed, int index)
    {
        int height = info.Height;
        // For example, a height of 480 at an aspect of 16/9 gives 853.33, which rounds to a width
        // of 853.
        int width = (int)Math.Round(height * aspect);
        if (buffer == null)
        {
            // The buffer holds 3 bytes per pixel. It is allocated on the first shot and kept by
            // the caller through ref for later shots.
            buffer = new byte[width * height * 3];
        }

        VideoFrame frame = null;
        try
        {
            player.TryGetCurrentFrame(out frame);
            if (frame != null)
            {
                Compositor.Compose(frame.Y, frame.U, frame.V, frame.Width, frame.Height, canvas.Pixels, canvas.Width, canvas.Height, width, height, buffer);
            }
            else
            {
                // With no current disc frame, only the overlay is composed over an empty video
                // image.
                Compositor.Compose(default, default, default, 0, 0, canvas.Pixels, canvas.Width, canvas.Height, width, height, buffer);
            }

            // For example, index 7 taken at 12.34 seconds is saved as shot_007_012.3s.png.
            string path = Path.Combine(_o.ScreenshotDirectory, string.Create(CultureInfo.InvariantCulture, $"shot_{index:000}_{elapsed:000.0}s.png"));
            File.WriteAllBytes(path, PngEncoder.Encode(width, height, buffer, 3));
            Log($"screenshot {Path.GetFileName(path)} (disc frame {frame?.Number.ToString() ?? "none"})");
        }
        finally
        {
            // The frame is released even if encoding or writing the file throws.
            frame?.Dispose();
        }
    }
}
