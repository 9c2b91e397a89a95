using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>What the ROM game tests share: reading the screenshots and the sound of a run.</summary>
internal static class ShotKit
{
    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ace-rom-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Plays the game once in a window, as a user runs it: <c>ace rom GAME --roms ROMS --framefile
    /// FRAMES</c> with <paramref name="args" />, a screenshot every half second into DIR/shots,
    /// DIR/saved as the write folder and the sound taped through ACE_DEBUG_WAV. Checks that ace
    /// was ready and exited 0; returns the run, the screenshot folder and the taped 48 kHz sound.
    /// </summary>
    public static (AceRunner.Result Run, string Shots, short[] Sound) Play(string game, string roms, string frameFile,
        string dir, params string[] args)
    {
        string shots = Path.Combine(dir, "shots"), wav = Path.Combine(dir, "sound.wav");
        var run = AceRunner.Run(["rom", game, "--roms", roms, "--framefile", frameFile, "--screenshot-dir", shots,
            "--screenshot-every", "0.5", "--write-dir", Path.Combine(dir, "saved"), .. args], window: true,
            environment: new Dictionary<string, string> { ["ACE_DEBUG_WAV"] = wav });
        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        Assert.Contains(AppHost.ReadyLine, run.Stdout);
        return (run, shots, WavReader.ReadStereo(wav, 48000));
    }

    /// <summary>
    /// A run's screenshots in order, each with the second of the run it was taken at (from its
    /// name, shot_NNN_SSS.Ss.png): a stalled loop takes its shots late, so tests pick them by time.
    /// </summary>
    public static (double Seconds, PngImage Png)[] Shots(string dir)
        => [.. Directory.GetFiles(dir, "shot_*.png").Order()
            .Select(f => (double.Parse(Path.GetFileNameWithoutExtension(f)[9..^1], System.Globalization.CultureInfo.InvariantCulture), PngDecoder.Load(f)))];

    /// <summary>The screenshot's pixel under the overlay's pixel (x, y) of the 256x240 picture.</summary>
    public static (int R, int G, int B) Overlay(PngImage png, int x, int y)
        => Pixel(png, x * png.Width / 256, y * png.Height / 240);

    static (int R, int G, int B) Pixel(PngImage png, int x, int y)
    {
        int i = (y * png.Width + x) * 4;
        return (png.Rgba[i], png.Rgba[i + 1], png.Rgba[i + 2]);
    }

    public static bool Blue((int R, int G, int B) p) => p.B > 200 && p.R < 60 && p.G < 60;

    public static bool Yellow((int R, int G, int B) p) => p.R > 200 && p.G > 200 && p.B < 60;

    public static bool Red((int R, int G, int B) p) => p.R > 200 && p.G < 60 && p.B < 60;

    public static bool Green((int R, int G, int B) p) => p.G > 200 && p.R < 60 && p.B < 60;

    /// <summary>
    /// Which of the made disc's pictures the screenshot shows: the one whose background colour
    /// (at (px, py), by default the top-left corner, where neither the square nor an overlay lies)
    /// is nearest, or -1 for none near (a blank screen).
    /// </summary>
    public static int Picture(PngImage png, int frames, int px = 4, int py = 4)
    {
        var (r, g, b) = Pixel(png, px, py);
        int best = -1, bestDistance = 30 * 30;
        for (int n = 0; n < frames; n++)
        {
            var (y, u, v) = DiscMaker.Colour(n);
            // BT.601 studio range, as the compositor converts.
            int c = y - 16, d = u - 128, e = v - 128;
            int er = Math.Clamp((298 * c + 409 * e + 128) >> 8, 0, 255);
            int eg = Math.Clamp((298 * c - 100 * d - 208 * e + 128) >> 8, 0, 255);
            int eb = Math.Clamp((298 * c + 516 * d + 128) >> 8, 0, 255);
            int distance = (r - er) * (r - er) + (g - eg) * (g - eg) + (b - eb) * (b - eb);
            if (distance < bestDistance) (best, bestDistance) = (n, distance);
        }
        return best;
    }

    /// <summary>The amplitude of <paramref name="hz" /> in the left channel over the given 48 kHz stereo frames (Goertzel).</summary>
    public static double Tone(short[] stereo, double hz, Range frames)
    {
        var (start, length) = frames.GetOffsetAndLength(stereo.Length / 2);
        double k = 2 * Math.Cos(2 * Math.PI * hz / 48000), s1 = 0, s2 = 0;
        for (int i = start; i < start + length; i++)
            (s1, s2) = (stereo[2 * i] + k * s1 - s2, s1);
        return Math.Sqrt(s1 * s1 + s2 * s2 - k * s1 * s2) / length;
    }
}
