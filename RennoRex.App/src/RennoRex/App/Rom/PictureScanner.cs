using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>
/// Per-frame picture statistics for a clip. Each frame is reduced to a coarse
/// GridW x GridH grid of the luma, and each grid is compared with the grids of
/// the one and two frames before it.
/// </summary>
public sealed class PictureScanner
{
    public const int GridW = 64;
    public const int GridH = 48;

    private readonly IFrameSource _video;

    private byte[]? _prev;
    private byte[]? _prev2;
    private readonly Dictionary<int, float> _diff = new();
    private readonly Dictionary<int, float> _mean = new();
    private readonly Dictionary<int, float> _diff2 = new();

    public PictureScanner(IFrameSource video) => _video = video;

    public int FrameCount => _video.Info.FrameCount;

    public long Decoded { get; private set; }

    public bool TryDiff(int i, out float d) => _diff.TryGetValue(i, out d);

    /// <summary>Mean absolute difference of frame i against frame i-1, per grid cell; NaN if unknown.</summary>
    public float Diff(int i) => _diff.TryGetValue(i, out var d) ? d : float.NaN;

    /// <summary>Mean absolute difference of frame i against frame i-2; NaN if unknown.</summary>
    public float Diff2(int i) => _diff2.TryGetValue(i, out var d) ? d : float.NaN;

    public float Mean(int i) => _mean.TryGetValue(i, out var m) ? m : float.NaN;

    /// <summary>
    /// Only _diff is checked. Frame 0, and the first frame after a gap, never get a diff, so ranges
    /// holding them report false.
    /// </summary>
    public bool Has(int from, int to)
    {
        for (int i = from; i <= to; i++)
            if (!_diff.ContainsKey(i))
                return false;
        return true;
    }

    /// <summary>
    /// Decodes the frames linearly from two frames before <paramref name="from"/>
    /// up to <paramref name="to"/>; a cancel callback aborts between frames.
    /// </summary>
    public void Scan(int from, int to, Func<bool>? cancel = null)
    {
        from = Math.Max(0, from);
        to = Math.Min(FrameCount - 1, to);
        if (to < from)
            return;

        // Starting two frames early gives frames from and from+1 their predecessors, so they can
        // get both diff values.
        int start = Math.Max(0, from - 2);
        _video.SeekSequential(start);
        // Clears grids left by an earlier scan, which may belong to unrelated frames.
        _prev = _prev2 = null;
        int expect = start;

        while (expect <= to)
        {
            if (cancel?.Invoke() == true)
                return;
            if (!_video.ReadNext(out var frame) || frame is null)
                break;
            try
            {
                if (frame.Number > to)
                    break;
                Decoded++;
                var sig = Signature(frame);
                // A jump in frame numbers drops the history, so a diff is only ever taken against
                // the adjacent frames.
                if (frame.Number != expect)
                    _prev = _prev2 = null;
                // Frames before from only prime the history and are not stored.
                if (frame.Number >= from)
                {
                    _mean[frame.Number] = MeanOf(sig);
                    if (_prev is not null)
                        _diff[frame.Number] = Sad(sig, _prev);
                    if (_prev2 is not null)
                        _diff2[frame.Number] = Sad(sig, _prev2);
                }
                _prev2 = _prev;
                _prev = sig;
                expect = frame.Number + 1;
            }
            finally
            {
                // Runs on every path, including the break when a frame lies past to.
                frame.Dispose();
            }
        }
    }

    private static float MeanOf(byte[] s)
    {
        long t = 0;
        foreach (var v in s)
            t += v;
        return (float)t / s.Length;
    }

    private static float Sad(byte[] a, byte[] b)
    {
        long t = 0;
        for (int i = 0; i < a.Length; i++)
            t += Math.Abs(a[i] - b[i]);
        return (float)t / a.Length;
    }

    private static byte[] Signature(VideoFrame f)
    {
        var s = new byte[GridW * GridH];
        var y = f.Y;
        int w = f.Width, h = f.Height, stride = f.YStride;
        for (int gy = 0; gy < GridH; gy++)
        {
            int y0 = gy * h / GridH;
            // Max keeps each cell at least one row tall when the picture has fewer rows than the
            // grid. With h = 480, each cell spans 10 rows.
            int y1 = Math.Max(y0 + 1, (gy + 1) * h / GridH);
            for (int gx = 0; gx < GridW; gx++)
            {
                int x0 = gx * w / GridW;
                int x1 = Math.Max(x0 + 1, (gx + 1) * w / GridW);
                long sum = 0;
                int n = 0;
                // Only every second row and column is sampled. A 10-row cell reads rows 0, 2, 4, 6
                // and 8.
                for (int yy = y0; yy < y1; yy += 2)
                {
                    int row = yy * stride;
                    for (int xx = x0; xx < x1; xx += 2)
                    {
                        sum += y[row + xx];
                        n++;
                    }
                }
                s[gy * GridW + gx] = (byte)(n == 0 ? 0 : sum / n);
            }
        }
        return s;
    }
}
