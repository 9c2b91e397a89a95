/*
 * Encodes short discs with ffmpeg through DiscMaker, then reads them back through DiscVideo and
 * DiscAudio. Decoded pixels are compared with the pictures DiscMaker.Draw produces for each frame
 * number, and the tone's zero crossings and peak level are counted. A third test garbles slice
 * data in a copy of the video and checks that decoding carries on and counts errors. It then feeds
 * those bytes straight to Mpeg2Decoder to check its queued results and its last error. Each test
 * instance owns a temporary folder that Dispose deletes.
 */
using RennoRex.Codecs.Mpeg2;
using RennoRex.Video;
using TestKit;

namespace RennoRex.Codecs.Tests;

/// <summary>Discs made by ffmpeg decoded through DiscVideo and DiscAudio as the program opens them.</summary>
public sealed class DiscDecodeTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and discs never
    /// clash between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("codecs-").FullName;

    /// <summary>
    /// The recursive delete removes every disc the test wrote. It runs after the using-declared
    /// decoders are disposed at the end of the test.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Video_decodes_the_encoded_pictures_in_display_order(bool interlaced)
    {
        // The same check runs for a progressive disc and an interlaced disc, and the expected
        // field order and per-frame interlaced flag follow the parameter.
        var disc = DiscMaker.Make(_dir, frames: 30, interlaced: interlaced);
        using var video = DiscVideo.Open(disc.VideoPath);

        // Width, height and frame count are compared as one tuple, so a failure shows all three
        // values together.
        Assert.Equal((DiscMaker.Width, DiscMaker.Height, disc.Frames), (video.Width, video.Height, video.FrameCount));
        Assert.Equal(interlaced ? FieldOrder.TopFieldFirst : FieldOrder.Progressive, video.FieldOrder);
        // The chroma planes are a quarter the size of luma, which is the 4:2:0 layout. For
        // example, a 640x480 disc gives 307200 luma bytes and 76800 bytes for each chroma plane.
        var (y, u, v) = (new byte[DiscMaker.Width * DiscMaker.Height], new byte[DiscMaker.Width * DiscMaker.Height / 4], new byte[DiscMaker.Width * DiscMaker.Height / 4]);
        var count = 0;
        while (video.ReadNext(out var frame))
        {
            // Each frame is disposed before the next read, so the decoder can reuse its buffers.
            using (frame)
            {
                // Each frame is the picture drawn for its number, within the coding error.
                Assert.Equal(count++, frame.Number);
                // The expected planes are redrawn into the same arrays for every frame, so no
                // allocation happens in the loop.
                DiscMaker.Draw(frame.Number, interlaced, y, u, v);
                // A mean absolute error of up to half a level per byte allows for coding loss
                // while still catching a wrong or shifted picture.
                Assert.InRange(MeanError(frame.Y, y), 0, 0.5);
                Assert.InRange(MeanError(frame.U, u), 0, 0.5);
                Assert.InRange(MeanError(frame.V, v), 0, 0.5);
                Assert.Equal(interlaced, frame.Interlaced);
            }
        }

        // Every encoded picture must come out exactly once; no pictures may be dropped or
        // repeated.
        Assert.Equal(disc.Frames, count);
        // A clean disc must decode without a single error. The damaged-disc test relies on this
        // counter being zero for good input.
        Assert.Equal(0, video.DecodeErrors);

        // A seek back lands on the same picture.
        using var again = video.GetFrame(17);
        // Frame 17 is read after the whole stream has been read, so GetFrame has to seek
        // backwards.
        DiscMaker.Draw(17, interlaced, y, u, v);
        Assert.InRange(MeanError(again.Y, y), 0, 0.5);
    }

    [Fact]
    public void Audio_decodes_the_encoded_tone()
    {
        // This makes 1.5 seconds of 1000 Hz tone. Only two video frames are needed, because only
        // the audio is read.
        var disc = DiscMaker.Make(_dir, frames: 2, toneHz: 1000, seconds: 1.5);
        // Audio is asked for at 48000 Hz, so the counts below are in 48 kHz sample frames.
        using var audio = DiscAudio.Open(disc.AudioPath, 48000);

        var samples = new List<short>();
        // 4096 shorts hold 2048 stereo frames.
        var buffer = new short[4096];
        int read;
        // Read returns a count of stereo frames, and each frame is two shorts, left then right.
        // That is why read * 2 shorts are copied.
        while ((read = audio.Read(buffer)) > 0)
            samples.AddRange(buffer.AsSpan(0, read * 2).ToArray());

        // Expected is 72000 frames, within 2 percent, which allows 70560 to 73440 for codec
        // padding or trimming.
        var frames = samples.Count / 2;
        Assert.InRange(frames, 48000 * 1.5 * 0.98, 48000 * 1.5 * 1.02);
        // Rising zero crossings of the left channel over the middle second.
        var crossings = 0;
        // Frames 12000 to 59999 are the second from 0.25 s to 1.25 s, away from the ramps at each
        // end. Even indices are the left channel, so a 1000 Hz tone gives about 1000 rising
        // crossings.
        for (var i = 12000; i < 60000; i++)
            if (samples[2 * (i - 1)] < 0 && samples[2 * i] >= 0)
                crossings++;
        Assert.InRange(crossings, 990, 1010);
        // This is the peak of the left channel over the same one-second span, taken from the
        // even-index samples. It must fall between 2000 and 4000.
        Assert.InRange(samples.Where((_, i) => i % 2 == 0).Skip(12000).Take(48000).Max(s => (int)s), 2000, 4000);
    }

    [Fact]
    public void Damaged_video_gives_decode_errors_not_a_crash()
    {
        // 24 frames give enough pictures that the middle third of the file lies past the first
        // picture.
        var disc = DiscMaker.Make(_dir, frames: 24);
        var bytes = File.ReadAllBytes(disc.VideoPath);
        // Garbles slice data of pictures past the first, creating no start code.
        var random = new Random(7);
        // Only the middle third of the file is touched. slice holds the index of the current
        // slice's first byte after its start code, or -1 outside a slice.
        for (int i = bytes.Length / 3, slice = -1; i < bytes.Length * 2 / 3; i++)
        {
            // A byte after 00 00 01 is a start code value. Values 0x01 to 0xAF begin slices in
            // MPEG-2, and any other value ends the slice being damaged.
            if (bytes[i - 3] == 0 && bytes[i - 2] == 0 && bytes[i - 1] == 1)
                slice = bytes[i] is >= 1 and <= 0xAF ? i : -1;
            else if (slice >= 0 && i - slice > 8 && i % 3 == 0 && bytes[i] > 1)
                bytes[i] = (byte)random.Next(2, 256);
        }

        // The damaged bytes overwrite the disc's own video file, so DiscVideo opens the damaged
        // stream.
        File.WriteAllBytes(disc.VideoPath, bytes);

        using var video = DiscVideo.Open(disc.VideoPath);
        var count = 0;
        while (video.ReadNext(out var frame))
        {
            frame.Dispose();
            count++;
        }

        // The stream must both report errors and still yield frames, which shows that damage is
        // counted and skipped, not fatal.
        Assert.True(video.DecodeErrors > 0);
        Assert.True(count > 0);

        // The decoder itself queues error results and names the reason.
        using var decoder = new Mpeg2Decoder();
        // Twelve bytes from the file start are sent, and they hold no picture start code. Send
        // returns -1 and records the reason without throwing.
        Assert.Equal(-1, decoder.Send(bytes.AsSpan(0, 12), 0));
        Assert.Equal(Mpeg2Error.NoPictureStartCode, decoder.LastError);
        // The whole damaged stream is sent at once, then end of stream is signalled, so Receive
        // drains every queued result until EndOfStream.
        decoder.Send(bytes, 0);
        decoder.SendEof();
        var results = new List<DecodeResult>();
        DecodeResult result;
        // Results are kept only to check that at least one Error was queued among the frames.
        while ((result = decoder.Receive(out _)) != DecodeResult.EndOfStream)
            results.Add(result);
        Assert.Contains(DecodeResult.Error, results);
        Assert.Equal(Mpeg2Error.SliceError, decoder.LastError);
    }

    /// <summary>
    /// This is the mean absolute difference per byte over the drawn plane's length. decoded must be
    /// at least as long as drawn, or the span index throws.
    /// </summary>
    private static double MeanError(ReadOnlySpan<byte> decoded, byte[] drawn)
    {
        long sum = 0;
        for (var i = 0; i < drawn.Length; i++)
            sum += Math.Abs(decoded[i] - drawn[i]);
        return (double)sum / drawn.Length;
    }
}
