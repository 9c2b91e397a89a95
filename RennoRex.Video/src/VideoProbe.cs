using RennoRex.Video.Mpeg2;
using Microsoft.Win32.SafeHandles;

namespace RennoRex.Video;

/// <summary>
/// Probing that opens the file once and without sharing write.
/// </summary>
public static class VideoProbe
{
    /// <summary>Sequence header and the first picture from the first 64 KB of the file — keeps selecting a file in the tree fast.</summary>
    public static VideoHeader? ReadHeader(string videoPath)
    {
        // FileShare.Read lets other readers open the file but refuses writers while the header is
        // read.
        using var handle = File.OpenHandle(videoPath, FileMode.Open, FileAccess.Read,
            FileShare.Read, FileOptions.None, 0);
        var head = new byte[64 * 1024];
        // A short file returns fewer bytes and only the first n are parsed. An empty file gives 0.
        int n = RandomAccess.Read(handle, head, 0);
        if (n <= 0 || !Mpeg2Parser.TryParseSequence(head.AsSpan(0, n), out var s))
            return null;
        // With no picture start in the buffer, pic stays null and field coding cannot be flagged.
        PictureInfo? pic = Mpeg2Parser.TryParseFirstPicture(head.AsSpan(0, n), out var pp) ? pp : null;
        return new VideoHeader(s.Width, s.Height, s.FrameRate,
            Mpeg2Parser.DisplayAspect(s.AspectCode, s.Width, s.Height),
            s.ProgressiveSequence, Mpeg2Parser.UnsupportedReason(in s, in pic));
    }

    /// <summary>Picture count in a .rennorex-idx cache (16 header bytes + 8 per entry): null if the file is missing or corrupt.</summary>
    public static int? FrameCountOfIndexFile(string indexPath)
    {
        try
        {
            var fi = new FileInfo(indexPath);
            // At least one entry is required, and the body must be whole 8-byte entries: 8016
            // bytes gives 1000 pictures, and 8020 is rejected.
            if (!fi.Exists || fi.Length < 16 + 8 || (fi.Length - 16) % 8 != 0)
                return null;
            long n = (fi.Length - 16) / 8;
            // A count beyond int range is treated like a corrupt cache.
            return n <= int.MaxValue ? (int)n : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Picture count of a video without a cache — a scan with no decoding.</summary>
    public static int CountPicturesByScan(string videoPath) => DiscIndex.Scan(videoPath).FrameCount;
}
