using System.Globalization;
using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>How a window or a render gets its picture: one place, so they cannot disagree about a videodisc.</summary>
public static class DiscOpener
{
    /// <summary>Parses a frame rate: <c>24000/1001</c> exactly, or a decimal such as <c>23.976</c> that resolves to a well-formed one.</summary>
    /// <remarks>
    /// A decimal within 0.0015 of 24000/1001, 30000/1001 or 60000/1001 becomes that rate; any other
    /// decimal is taken to a thousandth.
    /// </remarks>
    public static Rational ParseRate(string text)
    {
        text = text.Trim();
        int slash = text.IndexOf('/');
        // NumberStyles.None rejects signs and spaces, so "24000 / 1001" falls through to the
        // decimal parse and then fails.
        if (slash > 0
            && long.TryParse(text.AsSpan(0, slash), NumberStyles.None, CultureInfo.InvariantCulture, out long num)
            && long.TryParse(text.AsSpan(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out long den)
            && num > 0 && den > 0)
        {
            return new Rational(num, den).Reduced();
        }

        // Both bounds are exclusive, and NaN fails the range pattern, so "1", "250" and "NaN" all
        // throw.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || value is not (> 1 and < 250))
        {
            throw new FormatException("a frame rate is a fraction such as 24000/1001 or a number such as 23.976");
        }

        // Snap to the conventional rates when the decimal is that rate most people mean (29.97 is the
        // rounding of 30000/1001).
        foreach (var conventional in new[] { new Rational(24000, 1001), new Rational(30000, 1001), new Rational(60000, 1001) })
        {
            // For example, 23.976 is about 0.00002 from 24000/1001, and 59.94 is within the
            // tolerance of 60000/1001.
            if (Math.Abs(value - conventional.ToDouble()) < 0.0015)
            {
                return conventional;
            }
        }

        // For example, 25 becomes 25000/1000, reduced to 25/1, and 12.5 reduces to 25/2.
        return new Rational((long)Math.Round(value * 1_000), 1_000).Reduced();
    }

    /// <summary>The cached index's file name for a video, from its name, size and last write time.</summary>
    public static string CacheFileName(string videoPath)
    {
        var info = new FileInfo(videoPath);                      // size and time are culture-independent
        // Rewriting or resizing the video changes the name, so a stale index is not picked up.
        return $"{Path.GetFileNameWithoutExtension(videoPath)}-{info.Length:x}-{info.LastWriteTimeUtc.Ticks:x}.dat";
    }

    /// <summary>Opens a library: the given index, else the cached one, else scanned now (and then cached).</summary>
    public static DiscVideo Open(string videoPath, string? indexPath, string cacheDirectory, Action<string> log)
    {
        if (indexPath is not null)
        {
            try
            {
                // An unsupported-format error propagates instead of falling back to a scan.
                return DiscVideo.Open(videoPath, indexPath);
            }
            catch (InvalidDataException e) when (!DiscVideo.IsUnsupportedFormat(e))
            {
                log($"index file '{Path.GetFileName(indexPath)}' is not usable ({e.Message}); building our own");
            }
        }

        // The length stamped on the saved index is read here, before scanning.
        var info = new FileInfo(videoPath);
        string fileName = CacheFileName(videoPath);
        string cached = Path.Combine(cacheDirectory, fileName);
        if (File.Exists(cached))
        {
            try
            {
                var video = DiscVideo.Open(videoPath, cached);
                log("using the cached index " + fileName);
                return video;
            }
            catch (InvalidDataException e) when (!DiscVideo.IsUnsupportedFormat(e))
            {
                // Scanned for another movie (or damaged); scan again below and replace it.
            }
        }

        log("scanning the video for its GOP index (once; the result is cached)");
        var built = DiscIndex.Scan(videoPath);
        Directory.CreateDirectory(cacheDirectory);
        try
        {
            built.Save(cached, info.Length);                     // stamped, so it cannot match another movie
        }
        catch (IOException)
        {
            log("note: the index could not be cached");
        }

        // The cached path is passed only if the file exists now.
        return DiscVideo.Open(videoPath, File.Exists(cached) ? cached : null);
    }
}
