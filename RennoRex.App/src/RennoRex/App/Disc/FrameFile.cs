using System.Globalization;

namespace RennoRex.App.Disc;

/// <summary>
/// One line of a frame file: the disc frame a video file starts at, and the file's name.
/// </summary>
public sealed record FrameFileEntry(int StartFrame, string FileName);

/// <summary>
/// A script's table of extracted video sequences: the directory they live in, and the frame
/// each of them starts at.
/// </summary>
public sealed class FrameFile
{
    public string Directory { get; }
    public IReadOnlyList<FrameFileEntry> Entries { get; }

    public FrameFile(string directory, IReadOnlyList<FrameFileEntry> entries)
    {
        Directory = directory;
        Entries = entries;
    }

    /// <summary>
    /// Parse the plain-text format the tools write: a directory line, then one
    /// <c>StartFrame FileName</c> pair per line.
    /// </summary>
    /// <exception cref="FormatException">
    /// Raised before anything opens a video, so a malformed entry never fails only mid-scene.
    /// </exception>
    public static FrameFile Parse(string text)
    {
        string? directory = null;
        var entries = new List<FrameFileEntry>();

        foreach (var raw in text.Split('\n'))
        {
            // CR is trimmed for CRLF files, and a byte-order mark is trimmed from the first line.
            var line = raw.Trim('\r', ' ', '\t', '\uFEFF');
            if (line.Length == 0) continue;

            // The first non-blank line is always the directory, even if it looks like an entry.
            if (directory is null) { directory = line; continue; }

            // The start frame, then the file name after the first space or tab.
            var sep = line.IndexOfAny([' ', '\t']);
            // The line must have a frame number before a space or tab.
            if (sep <= 0)
                throw new FormatException($"Frame file line not understood: '{line}'");

            var start = line.AsSpan(0, sep);
            // Only the first space or tab splits the line, so "1000 clip.m2v" gives 1000 and
            // "clip.m2v". Negative frames are rejected.
            if (!int.TryParse(start, NumberStyles.Integer, CultureInfo.InvariantCulture, out var frame) || frame < 0)
                throw new FormatException($"Frame file line does not start with a frame number: '{line}'");

            // The name keeps any inner spaces.
            var name = line[sep..].Trim(' ', '\t');
            if (name.Length == 0)
                throw new FormatException($"Frame file line has no file name: '{line}'");

            entries.Add(new FrameFileEntry(frame, name));
        }

        if (directory is null)
            throw new FormatException("The frame file is empty.");
        if (entries.Count == 0)
            throw new FormatException("The frame file names no video file.");

        return new FrameFile(directory, entries);
    }

    public static FrameFile Load(string path) => Parse(File.ReadAllText(path));
}

/// <summary>
/// Where a script's disc files actually are on this system.
/// </summary>
/// <remarks>
/// The frame file's directory line is resolved relative to the frame file itself; the first
/// entry gives the video, and the index (<c>.dat</c>) and audio (<c>.ogg</c>) are looked for
/// beside it under the same name.
/// </remarks>
public sealed class DiscLocation
{
    public required string VideoPath { get; init; }
    public string? IndexPath { get; init; }
    public string? AudioPath { get; init; }
    public int StartFrame { get; init; }

    /// <summary>The first file's path without its extension, for siblings.</summary>
    public required string BasePath { get; init; }

    /// <param name="exists">Injectable for tests; defaults to the filesystem.</param>
    public static DiscLocation Locate(string frameFilePath, FrameFile frames,
        Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;

        var beside = Path.GetDirectoryName(Path.GetFullPath(frameFilePath)) ?? ".";
        // Only an exact "." means the frame file's own directory. An absolute directory line
        // replaces that directory entirely under Path.Combine.
        var root = frames.Directory == "."
            ? beside
            : Path.GetFullPath(Path.Combine(beside, frames.Directory));

        // Parse guarantees at least one entry; the constructor does not.
        var first = frames.Entries[0];
        var video = Path.Combine(root, first.FileName);

        // The name may include a subdirectory, so the siblings are looked for beside the video.
        // For example, directory "video" and "lair.m2v" look for video/lair.dat and
        // video/lair.ogg.
        var dir = Path.GetDirectoryName(video) ?? root;
        var stem = Path.GetFileNameWithoutExtension(video);
        var baseName = Path.Combine(dir, stem);
        var idx = baseName + ".dat";
        var ogg = baseName + ".ogg";

        return new DiscLocation
        {
            VideoPath = video,
            IndexPath = exists(idx) ? idx : null,
            AudioPath = exists(ogg) ? ogg : null,
            StartFrame = first.StartFrame,
            BasePath = baseName,
        };
    }
}
