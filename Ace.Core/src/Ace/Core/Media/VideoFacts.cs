using RennoRex.Video;

namespace Ace.Core.Media;

/// <summary>What a disc video is, from its first bytes: its picture size and rate.</summary>
/// <param name="Width">The picture width in pixels.</param>
/// <param name="Height">The picture height in pixels.</param>
/// <param name="Fps">The picture rate, in pictures a second.</param>
public sealed record VideoFacts(int Width, int Height, double Fps)
{
    /// <summary>Reads the video's sequence header; null when the file can't be read or is no MPEG-2 video.</summary>
    public static VideoFacts? Read(string path)
    {
        try
        {
            return VideoProbe.ReadHeader(path) is { } h && h.FrameRate.ToDouble() > 0
                ? new VideoFacts(h.Width, h.Height, h.FrameRate.ToDouble()) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
