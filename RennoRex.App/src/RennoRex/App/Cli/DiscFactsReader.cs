using System;
using System.Collections.Generic;
using System.IO;
using RennoRex.App.Disc;
using RennoRex.App.Rom;
using RennoRex.Video;

namespace RennoRex.App.Cli;

/// <summary>One finding: a code, its severity and its text.</summary>
public sealed record Finding(string Code, string Severity, string Text);

/// <summary>What ace can tell about a disc's files before running anything: the frame file, the video, its
/// sequence header and its picture count.</summary>
public sealed class DiscFacts
{
    /// <summary>The frame file's full path.</summary>
    public required string FrameFilePath { get; init; }

    /// <summary>The parsed frame file; null when the file is missing or not a valid frame file.</summary>
    public FrameFile Frames { get; init; }

    /// <summary>The located disc; null when <see cref="Frames"/> is null or the location failed.</summary>
    public DiscLocation Location { get; init; }

    /// <summary>Whether the named video file is present.</summary>
    public bool VideoExists { get; init; }

    /// <summary>The video size in bytes; 0 when absent.</summary>
    public long VideoBytes { get; init; }

    /// <summary>The sequence header parsed from the video stream; null when absent or unreadable.</summary>
    public VideoHeader Header { get; init; }

    /// <summary>The disc picture count: from the index file next to the video, else from the index cache, else -
    /// with scan = true only - from one full scan of the video; null when none of those gave a count.</summary>
    public int? Pictures { get; init; }

    /// <summary>Where <see cref="Pictures"/> came from: "index file", "index cache" or "scan"; null with it absent.</summary>
    public string PicturesSource { get; init; }

    /// <summary>The index cache file the picture count was read from; null when the count did not come from the
    /// cache.</summary>
    public string CachedIndexPath { get; init; }

    /// <summary>The problems found while reading, as text.</summary>
    public List<string> Problems { get; } = [];
}

/// <summary>
/// Reads a disc's files the way ace does: the frame file, the disc location, the video header and the picture
/// count - from the index file next to the video, else from the index cache, else (with scan = true only) from
/// one full scan of the video.
/// </summary>
/// <remarks>The .dat is never written by this class.</remarks>
public static class DiscFactsReader
{
    /// <summary>The cache folder: the given write directory when there is one, else ace's folder under the local
    /// application data.</summary>
    public static string CacheRoot(string writeDirectory) => writeDirectory is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ace")
        : Path.GetFullPath(writeDirectory);

    /// <summary>Reads everything ace can know without playing the disc. Reading only: no file anywhere is written.
    /// With scan = true and no index file and no cached index, one full scan counts the pictures - reading the
    /// whole video; without it the count is simply unknown.</summary>
    public static DiscFacts Read(string frameFile, string writeDirectory, bool scan = false)
    {
        // The path is made absolute first, so that FrameFilePath and every problem text name the
        // same full path.
        var full = Path.GetFullPath(frameFile);
        FrameFile frames = null;
        DiscLocation location = null;
        var problems = new List<string>();

        if (!File.Exists(full))
        {
            problems.Add("Frame file not found: " + full);
        }
        else
        {
            try
            {
                frames = FrameFile.Load(full);
                // If Locate fails after Load succeeds, frames is set but location stays null.
                // Either way the video steps below are skipped. Exceptions other than these two
                // propagate to the caller.
                location = DiscLocation.Locate(full, frames);
            }
            catch (FormatException e) { problems.Add("Frame file unusable: " + full + ": " + e.Message); }
            catch (IOException e) { problems.Add("Frame file unreadable: " + full + ": " + e.Message); }
        }

        // exists is false whenever location is null, so a missing frame file never also reports a
        // missing video.
        var exists = location is not null && File.Exists(location.VideoPath);
        if (location is not null && !exists)
            problems.Add("Video file not found: " + location.VideoPath);

        VideoHeader header = null;
        int? pictures = null;
        string source = null, cachedIndexPath = null;
        long videoBytes = 0;
        // Without a located, existing video, the size stays 0 and the header, count and source
        // stay null.
        if (location is { } l && exists)
        {
            videoBytes = new FileInfo(l.VideoPath).Length;
            // A header that cannot be read is not listed as a problem. It just leaves Header null,
            // which also rules out the scan below.
            try { header = VideoProbe.ReadHeader(l.VideoPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (l.IndexPath is not null)
            {
                // The lookup order is the index file next to the video, then the cache, then a
                // scan.
                pictures = VideoProbe.FrameCountOfIndexFile(l.IndexPath);
                if (pictures is not null)
                    source = "index file";
            }

            if (pictures is null)
            {
                // The cache entry lives under the cache root's index-cache folder, named by
                // DiscOpener.CacheFileName for this video.
                var cached = Path.Combine(CacheRoot(writeDirectory), "index-cache", DiscOpener.CacheFileName(l.VideoPath));
                if (VideoProbe.FrameCountOfIndexFile(cached) is { } n)
                {
                    pictures = n;
                    source = "index cache";
                    cachedIndexPath = cached;
                }
            }

            if (pictures is null && scan && header is not null)
            {
                // source is set only after the count returns, so a failed scan leaves both null.
                try { pictures = VideoProbe.CountPicturesByScan(l.VideoPath); source = "scan"; }
                catch (InvalidDataException) { }
                catch (IOException) { }
            }
        }

        var facts = new DiscFacts
        {
            FrameFilePath = full, Frames = frames, Location = location, VideoExists = exists,
            VideoBytes = videoBytes, Header = header, Pictures = pictures, PicturesSource = source,
            CachedIndexPath = cachedIndexPath,
        };
        // Problems has no setter, so the collected texts are copied in after construction.
        facts.Problems.AddRange(problems);
        return facts;
    }

    /// <summary>The video info for the facts, or null without a header; an unparsable fps override falls back to
    /// the video's own rate.</summary>
    public static VideoInfo InfoFor(DiscFacts f, string fpsOverride)
    {
        var header = f.Header;
        if (header is null)
            return null;

        var fps = header.FrameRate;
        if (fpsOverride is not null)
        {
            // An unparsable override is ignored and the header's own rate stays.
            try { fps = DiscOpener.ParseRate(fpsOverride); }
            catch (FormatException) { }
        }

        // An unknown picture count is passed as 0.
        return new VideoInfo(header.Width, header.Height, fps, f.Pictures ?? 0,
            header.DisplayAspectRatio, header.ProgressiveSequence,
            header.ProgressiveSequence ? FieldOrder.Progressive : FieldOrder.Unknown);
    }
}
