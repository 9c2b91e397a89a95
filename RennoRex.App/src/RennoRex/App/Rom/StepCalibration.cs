using System.Globalization;
using System.IO;
using System.Linq;

namespace RennoRex.App.Rom;

/// <summary>
/// One recorded step-ack handshake on a disc, keyed by the cut's frame, with the observed
/// length, entry count, head position, timeout, picture count, where the cut's end came from,
/// the cut offset and how far the head must start ahead.
/// </summary>
public sealed record StepCalibEntry(int Frame, int Length, int Entries, int Head0, int Timeout,
    int Pictures, EndSource Source, int CutOffset, int StartSkip = 0)
{
    /// <summary>
    /// Zero when there are no pictures, to avoid dividing by zero; length 310 over 300 pictures
    /// gives about 1.033.
    /// </summary>
    public double Ratio => Pictures <= 0 ? 0 : (double)Length / Pictures;
}

/// <summary>
/// Where a step's end picture came from: a cut found in the video, the disc's step table, both
/// (the table's end moved to the nearby cut), or the prior count when neither was found.
/// </summary>
public enum EndSource { Cut, Prior, Table, TableAndCut }

/// <summary>The set of recorded step-ack handshakes for one game and disc, with the file format.</summary>
public sealed class StepCalibration
{
    /// <summary>
    /// The format-version word on the header line; a cache written under another
    /// version is not loaded.
    /// </summary>
    public const int FormatVersion = 8;

    public const double LairTickSkip = 1.032258064516129;
    public const double AceTickSkip = 1.006578947368421;

    private readonly Dictionary<int, List<StepCalibEntry>> _byFrame = new();

    /// <summary>The whole set, in no particular order.</summary>
    public List<StepCalibEntry> Entries { get; } = new();

    public StepCalibration(string game, string discKey, IEnumerable<StepCalibEntry> entries)
    {
        Game = game;
        DiscKey = discKey;
        foreach (var e in entries)
        {
            // Several entries may share a frame; all are kept, both here and in Entries.
            if (!_byFrame.TryGetValue(e.Frame, out var l)) _byFrame[e.Frame] = l = new();
            l.Add(e);
            Entries.Add(e);
        }
    }

    public string Game { get; }
    public string DiscKey { get; }

    /// <summary>The recorded handshakes for one cut. Empty where none was recorded.</summary>
    public IReadOnlyList<StepCalibEntry> AtFrame(int frame) => _byFrame.TryGetValue(frame, out var l) ? l : [];

    /// <summary>
    /// The largest recorded start skip for this cut, or zero where none was recorded.
    /// </summary>
    public int StartSkip(int frame)
    {
        int k = 0;
        // Starting from zero means an empty cut, or one with only negative skips, gives zero.
        foreach (var e in AtFrame(frame)) k = Math.Max(k, e.StartSkip);
        return k;
    }

    /// <summary>
    /// The recording for this handshake: the same entry count, head position and timeout, with a
    /// length at or beyond the counter. Of those, the one with the smallest length is used.
    /// </summary>
    public StepCalibEntry? Find(int frame, int entries, int head0, int timeout, int counter)
    {
        StepCalibEntry? best = null;
        foreach (var e in AtFrame(frame))
        {
            if (e.Entries != entries || e.Head0 != head0 || e.Timeout != timeout) continue;
            // Ties on length keep the first one seen, because the comparison is strict.
            if (e.Length < counter) continue;
            if (best == null || e.Length < best.Length) best = e;
        }
        return best;
    }

    /// <summary>Writes the cache atomically. Plain text, one handshake per line.</summary>
    public void Save(string path)
    {
        // The full path keeps a bare file name from giving an empty directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var sb = new System.Text.StringBuilder();
        var c = CultureInfo.InvariantCulture;

        // Load splits this line on spaces, so a game or disc key containing a space will not match
        // on reload.
        sb.Append(c, $"step-calibration {FormatVersion} {Game} {DiscKey}\n");
        sb.Append("frame,length,entries,head0,timeout,pictures,source,cutoffset,startskip\n");
        // Sorting keeps the file's line order stable across saves of the same set.
        foreach (var e in Entries.OrderBy(x => x.Frame).ThenBy(x => x.Length))
            sb.Append(c, $"{e.Frame},{e.Length},{e.Entries},{e.Head0},{e.Timeout},{e.Pictures},{(int)e.Source},{e.CutOffset},{e.StartSkip}\n");

        // Writing to a side file and then moving it means a failed write leaves the previous cache
        // whole.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, sb.ToString());
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Loads a cache, or null where there is none, or it is not this game on this disc.</summary>
    public static StepCalibration? Load(string path, string game, string discKey)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            // A header line and a column line are needed; entries start on the third line.
            if (lines.Length < 2) return null;

            var head = lines[0].Split(' ');
            if (head.Length < 4 || head[0] != "step-calibration" || head[1] != FormatVersion.ToString())
                return null;
            if (head[2] != game || head[3] != discKey) return null;

            var list = new List<StepCalibEntry>();
            for (int i = 2; i < lines.Length; i++)
            {
                // Blank lines, such as one left by a trailing newline, are skipped.
                if (lines[i].Length == 0) continue;
                var f = lines[i].Split(',');
                int V(int n) => int.Parse(f[n], CultureInfo.InvariantCulture);
                // One malformed line rejects the whole cache rather than loading part of it.
                if (f.Length != 9) return null;
                list.Add(new StepCalibEntry(V(0), V(1), V(2), V(3), V(4), V(5),
                    (EndSource)V(6), V(7), V(8)));
            }
            return new StepCalibration(game, discKey, list);
        }
        catch (Exception e) when (e is IOException or FormatException or OverflowException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Where this recording lives, under the cache root, named by game and disc key.
    /// </summary>
    public static string CachePath(string cacheRoot, string game, string discKey)
        => Path.Combine(cacheRoot, "step-calibration", game + "-" + discKey + ".txt");

    /// <summary>
    /// The disc this frame mapping was taken from: the video file's name, size and write time,
    /// and the frame map's offset, scale and shift.
    /// </summary>
    public static string MakeDiscKey(string videoPath, FrameMap map)
    {
        var fi = new FileInfo(videoPath);
        // Only letters and digits are kept, so the name cannot add spaces or hyphens to the key;
        // "my disc 1" becomes "mydisc1".
        string name = new string(Path.GetFileNameWithoutExtension(videoPath).Where(char.IsLetterOrDigit).ToArray());
        return string.Create(CultureInfo.InvariantCulture,
            $"{name}-{fi.Length:x}-{fi.LastWriteTimeUtc.Ticks:x}-{map.Offset}-{map.Scale:0.####}-{map.ShiftFrom}-{map.ShiftBy}");
    }
}
