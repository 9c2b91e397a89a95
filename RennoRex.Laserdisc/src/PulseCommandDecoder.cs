/*
 * Decodes pulse-coded command frames from burst timestamps. Each gap between bursts is a short (0)
 * or long (1) symbol, and ten symbols form a frame whose five middle bits are raised through
 * FrameDecoded.
 */
namespace RennoRex.Laserdisc;

public sealed class PulseCommandDecoder
{
    public const long DefaultShortMax = 4900;
    public const long DefaultLongMax = 9000;
    public const long DefaultFrameGap = 20000;

    private readonly long _shortMax, _longMax, _frameGap;
    private readonly int[] _symbols = new int[10];
    private int _count;
    private long _last = -1;

    public PulseCommandDecoder(
        long shortMax = DefaultShortMax, long longMax = DefaultLongMax,
        long frameGap = DefaultFrameGap)
    {
        _shortMax = shortMax;
        _longMax = longMax;
        _frameGap = frameGap;
    }

    public long ShortMax => _shortMax;
    public long LongMax => _longMax;
    public long FrameGap => _frameGap;
    public event Action<long, int>? FrameDecoded;
    public long FramesDecoded { get; private set; }
    public long BadFrames { get; private set; }

    public void Reset()
    {
        _count = 0;
        _last = -1;
    }

    /// <summary>
    /// Times share the thresholds' unit. A gap above FrameGap silently starts a new frame, a gap
    /// between LongMax and FrameGap counts a bad frame, and ten gaps need eleven bursts.
    /// </summary>
    public void Burst(long time)
    {
        if (_last >= 0)
        {
            long delta = time - _last;
            if (delta > _frameGap)
                _count = 0;
            else if (_count < 10)
            {
                if (delta <= _shortMax)
                    _symbols[_count++] = 0;
                else if (delta <= _longMax)
                    _symbols[_count++] = 1;
                else
                {
                    _count = 0;
                    BadFrames++;
                }
            }
        }
        _last = time;

        if (_count == 10)
        {
            // A frame must start 0,0,1 and end 0,0. Bits 3 to 7 are read least significant first,
            // so 0,0,1,1,0,1,0,0,0,0 gives 1 + 4 = 5.
            if (_symbols[0] == 0 && _symbols[1] == 0 && _symbols[2] == 1
                && _symbols[8] == 0 && _symbols[9] == 0)
            {
                int value = 0;
                for (int bit = 0; bit < 5; bit++)
                    value |= _symbols[3 + bit] << bit;
                FramesDecoded++;
                FrameDecoded?.Invoke(time, value);
            }
            else
                BadFrames++;
            _count = 0;
            // Clearing _last makes the next burst a fresh start instead of a gap.
            _last = -1;
        }
    }
}
