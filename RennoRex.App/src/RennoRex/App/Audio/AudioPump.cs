using RennoRex.App.Disc;
using RennoRex.Platform;

namespace RennoRex.App.Audio;

/// <summary>
/// The audio thread: keeps the output's queue topped up with blocks of disc audio (from the
/// <see cref="DiscAudioFeeder"/>) with the mixer's sounds added on.
/// </summary>
/// <remarks>
/// The queue is held near <c>queueLimitSeconds</c>: short enough that a seek is heard at once,
/// long enough to ride out a late loop. The statistics are for the run summary.
/// </remarks>
public sealed class AudioPump : IDisposable
{
    /// <summary>Length of one block, in seconds (10 ms).</summary>
    public const double ChunkSeconds = 0.01;

    private readonly IAudioOut _out;
    private readonly DiscAudioFeeder _feeder;
    private readonly SoundMixer _mixer;
    private readonly double _limit;
    private readonly short[] _chunk;
    private Thread? _thread;
    private volatile bool _stop;
    private bool _discQueued;
    private bool _started;

    public AudioPump(IAudioOut output, DiscAudioFeeder feeder, SoundMixer mixer, double queueLimitSeconds = 0.08)
    {
        _out = output;
        _feeder = feeder;
        _mixer = mixer;
        _limit = queueLimitSeconds;
        int frames = Math.Max(1, (int)Math.Round(output.SampleRate * ChunkSeconds));
        _chunk = new short[frames * output.Channels];
    }

    /// <summary>Times the queue had run dry when a block was due.</summary>
    public long Underruns { get; private set; }

    /// <summary>Blocks submitted.</summary>
    public long Chunks { get; private set; }

    /// <summary>Blocks that were not all silence.</summary>
    public long LoudChunks { get; private set; }

    /// <summary>The smallest queue seen before a block once playback had begun, in seconds.</summary>
    public double MinQueuedSeconds { get; private set; } = double.MaxValue;

    /// <summary>The largest absolute sample submitted.</summary>
    public int Peak { get; private set; }

    /// <summary>The exception that ended the thread, or null.</summary>
    public Exception? Error { get; private set; }

    public void Start()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "ace audio", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    private void Run()
    {
        try
        {
            while (!_stop)
            {
                double queued = _out.QueuedSeconds;
                if (queued >= _limit)
                {
                    Thread.Sleep(2);
                    continue;
                }
                if (_started)
                {
                    if (queued <= 0) Underruns++;
                    MinQueuedSeconds = Math.Min(MinQueuedSeconds, queued);
                }
                // A true answer asks for the queued disc audio to go, because the track was
                // re-aimed or stopped.
                if (_feeder.Prepare(queued, _discQueued, out bool producing))
                {
                    _out.Clear();
                    queued = 0;
                }
                var chunk = _chunk.AsSpan();
                if (producing) _feeder.Read(chunk);
                else chunk.Clear();
                _discQueued = producing || (_discQueued && queued > 0);
                _mixer.MixInto(chunk);

                int peak = 0;
                foreach (short s in chunk) peak = Math.Max(peak, Math.Abs((int)s));
                if (peak > 0) LoudChunks++;
                Peak = Math.Max(Peak, peak);
                _out.Submit(chunk);
                Chunks++;
                _started = true;
            }
        }
        catch (Exception e)
        {
            Error = e;
        }
        if (MinQueuedSeconds == double.MaxValue) MinQueuedSeconds = 0;
    }

    /// <summary>Stops the thread and waits for it; the output stays open for its owner.</summary>
    public void Dispose()
    {
        _stop = true;
        _thread?.Join(1000);
    }
}
