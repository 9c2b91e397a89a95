using RennoRex.App.Audio;
using RennoRex.Video;

namespace RennoRex.App.Disc;

/// <summary>
/// Keeps the disc audio track locked to the frame the video reports.
/// </summary>
/// <remarks>
/// The picture is the reference, never the clock: the disc track follows whatever frame the
/// state source says is current, and seeks only when its own position has left it by more than
/// <see cref="ResyncThresholdSeconds"/>. With <see cref="SeamlessResync"/> set, a seek never
/// asks the caller to discard audio already queued.
/// </remarks>
public sealed class DiscAudioFeeder : IDisposable
{
    /// <summary>
    /// Seconds of track/picture disagreement tolerated before re-locking.
    /// </summary>
    public const double ResyncThresholdSeconds = 0.07;

    private readonly object _lock = new();
    private readonly Func<(bool Advancing, int Frame)> _state;
    private readonly double _frameSeconds;

    private DiscAudio? _audio;
    private bool _wasActive;
    /// <summary>
    /// These are read by Read and the properties without taking _lock.
    /// </summary>
    private volatile bool _left = true, _right = true;
    private volatile bool _muted;
    private bool _forceResync = true;
    private double _offsetSeconds;
    private DiscFold? _fold;

    private static readonly bool DebugSync =
        Environment.GetEnvironmentVariable("ACE_DEBUG_SYNC") == "1";
    private long _lastDebug;

    public DiscAudioFeeder(DiscAudio? audio, Func<(bool, int)> state, double frameSeconds)
    {
        _audio = audio;
        _state = state;
        _frameSeconds = frameSeconds;
    }

    public bool HasAudio { get { lock (_lock) return _audio is not null; } }

    public bool SeamlessResync { get; set; }

    /// <summary>Number of times <see cref="Prepare"/> re-located the track.</summary>
    public long Resyncs { get; private set; }

    /// <summary>Largest track-vs-expected disagreement seen, in seconds. Diagnostic.</summary>
    public double MaxDriftSeconds { get; private set; }

    /// <summary>
    /// Track start minus disc zero, in seconds.
    /// </summary>
    /// <remarks>
    /// Writing it re-locks the track at once.
    /// </remarks>
    public double OffsetSeconds
    {
        get => _offsetSeconds;
        set { _offsetSeconds = value; _forceResync = true; }
    }

    public void SetChannel(int channel, bool enabled)
    {
        if (channel == 1) _left = enabled;
        else if (channel == 2) _right = enabled;
    }

    /// <summary>Collapse the disc track to mono.</summary>
    public bool FoldToMono { get; set; }

    /// <summary>dB applied while folding; negative attenuates. Zero leaves the level alone.</summary>
    public double FoldGainDb { get; set; }

    /// <remarks>
    /// While muted the track produces nothing. On release the track is re-aimed so sound and
    /// picture come back together rather than the track resuming mid-thought.
    /// </remarks>
    public bool Muted
    {
        get => _muted;
        set
        {
            _muted = value;
            if (!value) _forceResync = true;
        }
    }

    public bool SwapChannels { get; set; }

    /// <summary>
    /// Corrects a disc whose program left one speaker quiet.
    /// </summary>
    /// <remarks>
    /// Applied only when exactly one channel is on; both on and both off pass through untouched.
    /// Zero leaves the single channel untouched.
    /// </remarks>
    public double SingleChannelGainDb { get; set; }

    public bool LeftEnabled => _left;
    public bool RightEnabled => _right;

    public void RequestResync() => _forceResync = true;

    /// <summary>Swap the track without stopping the stream; the next Prepare re-aims it.</summary>
    public void Swap(DiscAudio? audio)
    {
        DiscAudio? old;
        lock (_lock)
        {
            old = _audio;
            _audio = audio;
            _forceResync = true;
        }
        // The old track is disposed outside the lock.
        old?.Dispose();
    }

    /// <summary>
    /// Lock the track to the frame the program says is current. Call whenever the driver is about
    /// to (re)start playback.
    /// </summary>
    /// <remarks>
    /// The track position is compared, not remembered from the last seek, so queued and decoded
    /// audio are inside the difference. The seek, when there is one, is aimed at the expected
    /// position plus whatever will still be queued when the frame lands.
    /// </remarks>
    public bool Prepare(double queuedSeconds, bool discAudioQueued, out bool producing)
    {
        producing = false;
        lock (_lock)
        {
            var a = _audio;
            var (active, frame) = _state();

            // Frame time is taken at the frame's midpoint. For example, frame 100 at 1/30 s per
            // frame with a 0.2 s offset gives (100.5 / 30) + 0.2 = 3.55 s.
            var expected = (frame + 0.5) * _frameSeconds + _offsetSeconds;
            // A track that reports no duration (zero or less) is never treated as run out.
            var past = a is not null && a.DurationSeconds > 0 && expected > a.DurationSeconds;

            if (!active || _muted || a is null || past || (!_left && !_right))
            {
                // Queued audio is flushed only when the track was playing and stopped because the
                // picture stopped or the track was muted. Both channels going off or the picture
                // running past the track's end leave the queue alone.
                var flush = _wasActive && (!active || _muted) && discAudioQueued;
                _wasActive = false;
                // Anything under a millisecond is not worth a flush.
                return flush && queuedSeconds > 0.001;
            }

            // After any idle spell the track's position says nothing about the picture, so the
            // first active call always seeks.
            var mustSeek = _forceResync || !_wasActive;
            if (!mustSeek)
            {
                // Disc time the next samples pulled from here would reach the speaker.
                var position = a.PositionSeconds - queuedSeconds;
                // For example, a track position of 10.20 s with 0.15 s queued puts 10.05 s at the
                // speaker. Against an expected 10.00 s that is +50 ms, which is inside the
                // threshold.
                var drift = position - expected;
                MaxDriftSeconds = Math.Max(MaxDriftSeconds, Math.Abs(drift));
                if (DebugSync && Environment.TickCount64 - _lastDebug > 250)
                {
                    _lastDebug = Environment.TickCount64;
                    Console.WriteLine($"sync: frame {frame} expected {expected:0.000} " +
                        $"pos {a.PositionSeconds:0.000} queued {queuedSeconds:0.000} " +
                        $"drift {drift * 1000:0} ms");
                }
                mustSeek = Math.Abs(drift) > ResyncThresholdSeconds;
            }

            var flushFirst = false;
            if (mustSeek)
            {
                flushFirst = !SeamlessResync && discAudioQueued && queuedSeconds > 0.001;
                try
                {
                    // A flush discards the queue, so the track aims at the frame itself. Otherwise
                    // new samples land behind the queue, so the track aims ahead by its length.
                    // For example, expected 3.55 s with 0.10 s queued seeks to 3.65 s.
                    a.SeekSeconds(flushFirst ? expected : expected + queuedSeconds);
                }
                catch (Exception e) when (e is InvalidDataException or ObjectDisposedException or IOException)
                {
                    // A failed seek leaves _forceResync and _wasActive as they were and reports
                    // nothing produced, so the next Prepare tries again.
                    return false;
                }
                Resyncs++;
                if (DebugSync)
                    Console.WriteLine(
                        $"RESYNC at frame {frame}: forced={_forceResync} wasActive={_wasActive} " +
                        $"pos={a.PositionSeconds:0.000} queued={queuedSeconds:0.000} expected={expected:0.000} " +
                        $"flush={flushFirst}");
                // This is cleared only after a seek succeeds.
                _forceResync = false;
            }

            _wasActive = true;
            producing = true;
            return flushFirst;
        }
    }

    public void Read(Span<short> dst)
    {
        DiscAudio? a;
        // The reference is taken and Fill runs under the lock; the channel work runs without it.
        lock (_lock)
        {
            a = _audio;
            if (a is null) { dst.Clear(); return; }

            a.Fill(dst);
        }
        var swapped = SwapChannels;
        // Swapping changes which enable flag governs each output side; the mask then sends a lone
        // enabled side to both speakers.
        var playLeft = swapped ? _right : _left;
        var playRight = swapped ? _left : _right;
        SoundMixer.ApplyChannelMask(dst, playLeft, playRight);
        // The gain applies only when exactly one side plays.
        if (playLeft != playRight && SingleChannelGainDb != 0)
            DiscGain.Apply(dst, DiscGain.DbToLinear(SingleChannelGainDb));
        if (FoldToMono)
        {
            // The fold is built once, on first use, with the sample rate at that moment. Later
            // changes to FoldSampleRate do not reach it.
            var fold = _fold ??= new DiscFold(FoldSampleRate);
            // For example, −6 dB gives 10^(−6/20) ≈ 0.50.
            fold.Gain = FoldGainDb == 0 ? 1 : Math.Pow(10, FoldGainDb / 20.0);
            fold.Process(dst);
        }
    }

    public int FoldSampleRate { get; set; } = 48000;

    public void Dispose()
    {
        DiscAudio? a;
        lock (_lock) { a = _audio; _audio = null; }
        a?.Dispose();
    }
}
