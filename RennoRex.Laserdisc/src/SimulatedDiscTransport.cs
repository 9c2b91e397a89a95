/*
 * Simulates a disc mechanism in memory. It records the name of each call in Calls and derives the
 * playing position from the clock and frame rate, so callers can check both the requests made and
 * where the disc would be.
 */
namespace RennoRex.Laserdisc;

public sealed class SimulatedDiscTransport : IDiscTransport
{
    private readonly Func<long> _nowPs;
    private readonly long _frameRateNum, _frameRateDen;
    private readonly List<string> _calls = new();
    private bool _playing;
    private int _frame;
    private long _playStartPs;
    private bool _stopped = true;

    public SimulatedDiscTransport(
        Func<long> nowPs, int firstFrame = 1, int lastFrame = 54000,
        long frameRateNum = 30000, long frameRateDen = 1001)
    {
        _nowPs = nowPs;
        FirstFrame = firstFrame;
        LastFrame = lastFrame;
        _frameRateNum = frameRateNum;
        _frameRateDen = frameRateDen;
        _frame = firstFrame;
    }

    public int FirstFrame { get; }
    public int LastFrame { get; }
    public bool IsPlaying => _playing;
    public bool IsStopped => _stopped;
    public IReadOnlyList<string> Calls => _calls;

    public int CurrentFrame
    {
        get
        {
            if (!_playing)
                return _frame;
            long elapsedPs = _nowPs() - _playStartPs;
            // Frames = elapsed ps × numerator / (denominator × 1e12), in UInt128 to avoid
            // overflow. At the default 30000/1001, one second gives 29 frames, and the result is
            // capped at LastFrame.
            long frames = (long)((UInt128)(ulong)Math.Max(0, elapsedPs)
                * (UInt128)(ulong)_frameRateNum / (UInt128)(ulong)(_frameRateDen * 1000000000000L));
            return (int)Math.Min(LastFrame, _frame + frames);
        }
    }

    public void SeekToFrame(int frame)
    {
        _calls.Add("Seek " + frame);
        bool wasPlaying = _playing;
        // Out-of-range frames are clamped, and while playing the timer restarts so the position
        // counts from the new frame.
        _frame = Math.Clamp(frame, FirstFrame, LastFrame);
        _stopped = false;
        if (wasPlaying)
            _playStartPs = _nowPs();
    }

    public void Play()
    {
        _calls.Add("Play");
        if (_playing)
            return;
        _playing = true;
        _stopped = false;
        _playStartPs = _nowPs();
    }

    public void Pause()
    {
        _calls.Add("Pause");
        if (!_playing)
            return;
        // Freezes the position reached so far before playing stops.
        _frame = CurrentFrame;
        _playing = false;
    }

    public void Stop()
    {
        _calls.Add("Stop");
        _playing = false;
        _stopped = true;
        // Unlike Pause, Stop rewinds to the first frame and sets IsStopped.
        _frame = FirstFrame;
    }
}
