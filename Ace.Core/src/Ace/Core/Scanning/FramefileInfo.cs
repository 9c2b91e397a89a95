using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Ace.Core.Scanning;

/// <summary>
/// A laserdisc frame file: what the folder says the disc is.
///
/// The first line names the video folder, relative to this file's own folder unless it is rooted, followed by
/// <c>&lt;index&gt; &lt;video name&gt;</c> pairs.
/// </summary>
public sealed record FramefileInfo(string VideoFolder, IReadOnlyList<string> Videos)
{
    /// <summary>
    /// 65,536 bytes; FileInfo.Length counts bytes, not characters.
    /// </summary>
    private const int MaxFileLength = 64 * 1024;

    /// <summary>
    /// Reads a framefile, or returns null for any file that is not one: a too-long file, an unreadable drive, a
    /// text file with no indexed video lines in it. Never throws on those, because the caller is enumerating a
    /// user's whole disk.
    /// </summary>
    public static FramefileInfo? Read(string path)
    {
        try
        {
            // A path that has vanished throws FileNotFoundException, an IOException, so it returns
            // null like any other unreadable file.
            if (new FileInfo(path).Length > MaxFileLength)
            {
                // A framefile is a few lines. A multi-megabyte txt file is a log, not a library entry.
                return null;
            }

            return Parse(File.ReadAllText(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static FramefileInfo? Parse(string text)
    {
        // Splitting on '\n' alone works for CRLF files because each line is trimmed, which drops
        // the trailing '\r'.
        var lines = text.Split('\n');
        var videos = new List<string>();
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            var separator = line.IndexOfAny([' ', '\t']);
            // An entry needs an integer, then whitespace, then a name; "0 disc.m2v" gives
            // "disc.m2v". The index value is discarded, duplicates are kept, and file order is
            // preserved.
            if (separator <= 0 || !int.TryParse(line[..separator], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
            {
                continue;
            }

            var name = line[separator..].Trim();
            if (name.Length > 0)
            {
                videos.Add(name);
            }
        }

        if (videos.Count == 0)
        {
            return null;
        }

        // Null is returned when nothing was found, so Videos always has at least one entry, which
        // FindVideo relies on.
        return new FramefileInfo(lines[0].Trim(), videos);
    }

    /// <summary>
    /// Works out where the first video file of a framefile actually is.
    ///
    /// A relative <c>VideoFolder</c> is resolved against this file's own folder. When the video is not there, or
    /// the folder is rooted, the file of the same name beside the framefile is the fallback. Returns null when
    /// neither exists.
    /// </summary>
    public string? FindVideo(string frameFile)
    {
        var folder = Path.GetDirectoryName(frameFile)!;
        var name = Videos[0].Replace('/', '\\');

        try
        {
            // A relative VideoFolder is resolved against the script's own folder first; otherwise, and when nothing
            // is found there, the video is looked for beside the framefile.
            if (!Path.IsPathRooted(VideoFolder))
            {
                var near = Path.GetFullPath(Path.Combine(folder, VideoFolder.Replace('/', '\\'), name));
                if (File.Exists(near))
                {
                    return near;
                }
            }

            // GetFileName drops any subfolder in the entry: "video/disc.m2v" is looked for as
            // "disc.m2v" beside the framefile.
            var beside = Path.Combine(folder, Path.GetFileName(name));
            return File.Exists(beside) ? beside : null;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
