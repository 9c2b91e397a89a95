using System.Diagnostics;

namespace TestKit;

/// <summary>
/// Makes a small disc with Debian's ffmpeg: a frame file, an MPEG-2 elementary stream (4:2:0 frame pictures, GOP I/P/B) and an Ogg Vorbis
/// tone beside it. Frame n shows a solid <see cref="Colour" /> with a white 32x32 square at <see cref="Square" />.
/// </summary>
public static class DiscMaker
{
    public const int Width = 176, Height = 144, SquareSize = 32;

    /// <summary>The files of a made disc.</summary>
    public sealed record Disc(string FrameFile, string VideoPath, string AudioPath, int Frames);

    /// <summary>The background of frame n as Y, U, V.</summary>
    public static (byte Y, byte U, byte V) Colour(int n)
        => ((byte)(60 + (n * 37 % 140)), (byte)(90 + (n * 23 % 80)), (byte)(170 - (n * 29 % 80)));

    /// <summary>The top-left corner of the white square in frame n; it moves 4 pels right and 2 down per frame.</summary>
    public static (int X, int Y) Square(int n) => (16 + (4 * n % 120), 16 + (2 * n % 80));

    /// <summary>
    /// Draws frame n into 4:2:0 planes of <see cref="Width" /> x <see cref="Height" />. Interlaced, the bottom field's square lies 4 pels
    /// further right, as if it moved between the fields.
    /// </summary>
    public static void Draw(int n, bool interlaced, Span<byte> y, Span<byte> u, Span<byte> v)
    {
        var (cy, cu, cv) = Colour(n);
        y.Fill(cy);
        u.Fill(cu);
        v.Fill(cv);
        var (sx, sy) = Square(n);
        for (var row = 0; row < SquareSize; row++)
        {
            var shift = interlaced && ((sy + row) & 1) != 0 ? 4 : 0;
            y.Slice(((sy + row) * Width) + sx + shift, SquareSize).Fill(235);
            u.Slice(((sy + row) / 2 * (Width / 2)) + (sx / 2), SquareSize / 2).Fill(128);
            v.Slice(((sy + row) / 2 * (Width / 2)) + (sx / 2), SquareSize / 2).Fill(128);
        }
    }

    /// <summary>
    /// Writes name.txt, name.m2v and name.ogg into <paramref name="dir" />: <paramref name="frames" /> frames at 29.97 Hz, GOPs of 12 with two
    /// B pictures; interlaced frames carry field DCT, field motion and the alternate scan. The tone lasts <paramref name="seconds" />.
    /// </summary>
    public static Disc Make(string dir, int frames = 24, bool interlaced = false, double toneHz = 1000, double seconds = 1, string name = "disc")
    {
        Directory.CreateDirectory(dir);
        var raw = Path.Combine(dir, name + ".yuv");
        using (var file = File.Create(raw))
        {
            var y = new byte[Width * Height];
            var u = new byte[Width * Height / 4];
            var v = new byte[u.Length];
            for (var n = 0; n < frames; n++)
            {
                Draw(n, interlaced, y, u, v);
                file.Write(y);
                file.Write(u);
                file.Write(v);
            }
        }

        var video = Path.Combine(dir, name + ".m2v");
        var audio = Path.Combine(dir, name + ".ogg");
        Ffmpeg($"-f rawvideo -pix_fmt yuv420p -s {Width}x{Height} -r 30000/1001 -i \"{raw}\" -c:v mpeg2video -g 12 -bf 2 -q:v 2 "
            + (interlaced ? "-flags +ilme+ildct -top 1 -alternate_scan 1 " : "") + $"-f mpeg2video \"{video}\"");
        Ffmpeg($"-f lavfi -i sine=frequency={toneHz}:sample_rate=44100:duration={seconds} -ac 2 -c:a libvorbis -q:a 4 \"{audio}\"");
        File.Delete(raw);

        var frameFile = Path.Combine(dir, name + ".txt");
        File.WriteAllText(frameFile, $".\n0 {name}.m2v\n");
        return new Disc(frameFile, video, audio, frames);
    }

    /// <summary>Runs Debian's ffmpeg with <paramref name="arguments" />; throws with its message when it fails.</summary>
    public static void Ffmpeg(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", "-y -v error -nostdin " + arguments) { RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"ffmpeg failed: {error}");
    }
}
