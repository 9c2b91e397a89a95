using RennoRex.Video.Mpeg2;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
namespace RennoRex.Video;

/// <summary>What the start of a video stream says: size, rates, and why it cannot be played, if it cannot.</summary>
public sealed record VideoHeader(int Width, int Height, Rational FrameRate, Rational DisplayAspectRatio,
                                 bool ProgressiveSequence, string? UnsupportedReason = null);

/// <summary>Reads what a video file is, from its start, without decoding any of it.</summary>
public static class VideoProbe
{
    /// <summary>Works out what the file will be, from its first 64 KB; null if there is no sequence header.</summary>
    public static VideoHeader? ReadHeader(string videoPath)
    {
        using SafeFileHandle handle  = File.OpenHandle(videoPath);
        // Only the first 64 KB is read. A sequence header or first picture that starts later is
        // not seen, and the result is then null.
        byte[]               head    = new byte[64 * 1024];
        // A short file fills only part of the buffer, so only the first got bytes are parsed.
        int                  got     = RandomAccess.Read(handle, head.AsSpan(), 0);
        if (got <= 0
            || !Mpeg2Parser.TryParseSequence(head.AsSpan(0, got), out SequenceInfo seq))
            return null;
        // If no first picture is found, firstPicture is null and only the sequence-level checks
        // decide whether the video can be played.
        PictureInfo? firstPicture = Mpeg2Parser.TryParseFirstPicture(head.AsSpan(0, got), out PictureInfo pic)
            ? pic : null;
        return new VideoHeader(seq.Width, seq.Height, seq.FrameRate,
                               Mpeg2Parser.DisplayAspect(seq.AspectCode, seq.Width, seq.Height),
                               seq.ProgressiveSequence,
                               Mpeg2Parser.UnsupportedReason(seq, firstPicture));
    }

    /// <summary>The picture count implied by an index file's length (a 16-byte header, then 8 bytes a picture),
    /// or null if it cannot be read or its length does not fit.</summary>
    public static int? FrameCountOfIndexFile(string indexPath)
    {
        try
        {
            var fi = new FileInfo(indexPath);
            // At least 24 bytes means the 16-byte header plus one picture entry. A length with a
            // partial entry gives null.
            if (fi.Exists && fi.Length >= 24 && (fi.Length - 16) % 8 == 0)
            {
                // For example, an 816-byte file holds (816 - 16) / 8 = 100 pictures.
                long frames = (fi.Length - 16) / 8;
                // A count above int.MaxValue gives null rather than a wrapped value.
                return frames <= int.MaxValue ? (int)frames : null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>The picture count from a full scan of the video.</summary>
    public static int CountPicturesByScan(string videoPath) => DiscIndex.Scan(videoPath).FrameCount;
}
