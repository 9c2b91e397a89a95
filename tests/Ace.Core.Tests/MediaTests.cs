using Ace.Core.Media;
using TestKit;

namespace Ace.Core.Tests;

/// <summary>The clip preview's and the thumbnails' media, decoded from a disc made with ffmpeg.</summary>
public class MediaTests
{
    /// <summary>Frame n's background colour as BGRA, by BT.601 from the YUV it was made of.</summary>
    private static int[] Expected(int n)
    {
        var (y, u, v) = DiscMaker.Colour(n);
        double l = 1.164 * (y - 16);
        static int Clamp(double c) => (int)Math.Clamp(Math.Round(c), 0, 255);
        return [Clamp(l + 2.017 * (u - 128)), Clamp(l - 0.392 * (u - 128) - 0.813 * (v - 128)), Clamp(l + 1.596 * (v - 128)), 255];
    }

    private static void AssertPixel(int[] expected, byte[] bgra, int offset)
    {
        for (var i = 0; i < 4; i++) Assert.InRange(bgra[offset + i], expected[i] - 12, expected[i] + 12);
    }

    [Fact]
    public void PicturesAreDecoded()
    {
        using var dir = new TempDir();
        var disc = DiscMaker.Make(Path.Combine(dir.Path, "disc"));
        var facts = VideoFacts.Read(disc.VideoPath)!;
        Assert.Equal((DiscMaker.Width, DiscMaker.Height), (facts.Width, facts.Height));
        Assert.Equal(29.97, facts.Fps, 0.01);
        Assert.Null(VideoFacts.Read(disc.AudioPath));

        using (var video = new VideoDecoder(disc.VideoPath, facts, 720))
        {
            Assert.Equal((DiscMaker.Width, DiscMaker.Height, DiscMaker.Width * 4), (video.Width, video.Height, video.Stride));
            var bgra = new byte[video.Stride * video.Height];
            Assert.True(video.Next(bgra));
            AssertPixel(Expected(0), bgra, (4 * video.Width + 4) * 4);
            // The white square of frame 0 sits at (16, 16).
            AssertPixel([255, 255, 255, 255], bgra, (30 * video.Width + 30) * 4);
            video.Seek(12 / facts.Fps);
            Assert.True(video.Next(bgra));
            AssertPixel(Expected(12), bgra, (4 * video.Width + 4) * 4);
            video.Seek(23 / facts.Fps);
            Assert.True(video.Next(bgra));
            Assert.False(video.Next(bgra));
        }

        // A thumbnail is scaled to the height asked for; the video's index is cached for the next time.
        Previews.Configure(Path.Combine(dir.Path, "emulator"), Path.Combine(dir.Path, "cache"));
        var thumb = Previews.GrabFrame(disc.VideoPath, 12 / facts.Fps, 72, out var width, out var height)!;
        Assert.Equal((88, 72, 88 * 72 * 4), (width, height, thumb.Length));
        AssertPixel(Expected(12), thumb, (2 * width + 2) * 4);
        Assert.Single(Directory.GetFiles(Path.Combine(dir.Path, "cache", "index")));
        Assert.Null(Previews.GrabFrame(disc.AudioPath, 0, 72, out _, out _));
    }

    [Fact]
    public void SoundIsDecoded()
    {
        using var dir = new TempDir();
        var disc = DiscMaker.Make(Path.Combine(dir.Path, "disc"), frames: 2, toneHz: 1000, seconds: 1);
        using var track = new AudioTrack(disc.AudioPath);
        var pcm = new List<byte>();
        while (track.Next((bytes, count) => pcm.AddRange(bytes.AsSpan(0, count).ToArray()))) { }
        // One second of 44.1 kHz stereo 16-bit.
        Assert.InRange(pcm.Count, 176400 - 4096, 176400 + 4096);
        var left = Enumerable.Range(0, 22050).Select(i => BitConverter.ToInt16([.. pcm.GetRange(i * 4, 2)])).ToArray();
        var right = Enumerable.Range(0, 22050).Select(i => BitConverter.ToInt16([.. pcm.GetRange(i * 4 + 2, 2)])).ToArray();
        Assert.Equal(left, right);
        Assert.InRange(left.Max(), 2000, 32767);
        // A 1 kHz tone crosses zero about a thousand times in half a second.
        var crossings = left.Zip(left.Skip(1)).Count(p => p.First < 0 != p.Second < 0);
        Assert.InRange(crossings, 950, 1050);

        track.Seek(0.5);
        var rest = 0;
        while (track.Next((_, count) => rest += count)) { }
        Assert.InRange(rest, 88200 - 4096, 88200 + 4096);
    }
}
