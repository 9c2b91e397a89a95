using RennoRex.Codecs.Dsp;
using RennoRex.Video;

namespace Ace.Core.Media;

/// <summary>
/// Decodes a disc video picture by picture into BGRA at its display shape, no taller than asked: the clip preview's
/// and the thumbnails' pictures.
/// </summary>
public sealed class VideoDecoder : IDisposable
{
    private readonly DiscVideo _video;
    private readonly VideoFacts _facts;

    /// <summary>Opens the video; its index comes from beside it, from the cache, or from one scan.</summary>
    public VideoDecoder(string path, VideoFacts facts, int maxHeight)
    {
        _facts = facts;
        _video = Previews.OpenVideo(path);
        Height = Math.Min(_video.Height, maxHeight);
        // The width follows the display aspect, so 720x480 at 4:3 shows as 640x480.
        var aspect = _video.DisplayAspectRatio.ToDouble();
        Width = Math.Max(1, (int)Math.Round(aspect > 0 ? Height * aspect : (double)_video.Width * Height / _video.Height));
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>Bytes a row: the rows are not padded.</summary>
    public int Stride => Width * 4;

    /// <summary>Moves to the picture at <paramref name="seconds"/> into the video; the next picture read is that one.</summary>
    public void Seek(double seconds) => _video.SeekSequential((int)Math.Round(Math.Max(0, seconds) * _facts.Fps));

    /// <summary>Decodes the next picture into <paramref name="bgra"/> (Stride × Height bytes); false at the end.</summary>
    public bool Next(byte[] bgra)
    {
        if (!_video.ReadNext(out var frame)) return false;
        using (frame)
            YuvToBgra.Convert(frame.Y, frame.YStride, frame.U, frame.UStride, frame.V, frame.VStride,
                frame.Width, frame.Height, bgra, Stride, Width, Height);
        return true;
    }

    public void Dispose() => _video.Dispose();
}
