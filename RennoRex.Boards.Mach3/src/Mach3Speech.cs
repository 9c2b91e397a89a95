/*
 * Bytes arrive one at a time through Load, and every fifteenth completes a frame that either
 * starts at once or is held as the single pending frame until the current frame's time runs out.
 * Starting a frame fixes its start and end in picoseconds and, when Enabled, puts it on a queue
 * shared with Render under _lock. Render takes frames whose start has passed, drives six cascaded
 * two-pole filters with pulses or noise at 10 kHz, and resamples that to the caller's rate by
 * linear interpolation. Reset clears the loading side and ResetAudio the rendering side.
 */
namespace RennoRex.Boards.Mach3;

/// <summary>A six-section speech synthesizer fed fifteen-byte frames. Each frame is timed from its
/// pitch and length fields, queued, and rendered into the mixed audio output.</summary>
public sealed class Mach3Speech
{
    public long Frames
    {
        get; private set;
    }

    public List<byte[]> FrameLog
    {
        get;
    } = new();

    /// <summary>True to queue started frames for rendering.</summary>
    public bool Enabled
    {
        get; set;
    } = true;

    /// <summary>One chip frame handed over or being spoken.</summary>
    public readonly record struct Frame(long StartPs, long EndPs, byte[] Bytes);

    public const int FrameBytes = 15;

    public const int SampleRate = 10000;
    /// <summary>
    /// Picoseconds per sample at SampleRate: 1e12 / 10000.
    /// </summary>
    private const long SamplePs = 100000000;
    private readonly object _lock = new();
    private readonly Queue<Frame> _queue = new();
    private readonly byte[] _loading = new byte[FrameBytes];
    private int _loaded;
    private byte[]? _pending;
    /// <summary>
    /// End time of the frame last started; a later frame cannot start before it.
    /// </summary>
    private long _busyUntilPs;
    private byte[]? _executing;
    private Frame? _active;
    private long _count;
    /// <summary>
    /// Per-section coefficients set by Begin: _b weights the section output from two samples back,
    /// _a1 the one from one sample back.
    /// </summary>
    private readonly double[] _b = new double[6], _a1 = new double[6];
    private double[] _y1 = new double[6], _y2 = new double[6];
    private double _phase, _lastSample, _prevSample;
    private double _amp;
    private int _pitch;
    private bool _voiced;
    private int _noiseLfsr = 0x1FFFF;

    public void Reset()
    {
        _loaded = 0;
        _pending = null;
        _busyUntilPs = 0;
        _executing = null;
        Frames = 0;
        FrameLog.Clear();
        lock (_lock) _queue.Clear();
    }

    public void ResetAudio()
    {
        _y1 = new double[6]; _y2 = new double[6];
        _active = null;
        _phase = 0;
        _count = 0;
        _lastSample = _prevSample = 0;
    }

    public void Load(long nowPs, byte data)
    {
        _loading[_loaded++] = data;
        if (_loaded < FrameBytes)
        {
            return;
        }

        _loaded = 0;
        // Cloned because _loading is overwritten by the next frame's bytes.
        var frame = (byte[])_loading.Clone();
        Frames++;
        // Only the first 512 frames since Reset are kept, while Frames keeps counting.
        if (FrameLog.Count < 512)
        {
            FrameLog.Add(frame);
        }
        // Starts any held frame first so the test below sees the current busy time.
        Advance(nowPs);
        if (_executing is null || nowPs >= _busyUntilPs)
        {
            Start(frame, Math.Max(nowPs, _busyUntilPs));
        }
        else
        {
            // While busy, the new frame replaces any frame already held.
            _pending = frame;
        }
    }

    /// <summary>False once a frame is held waiting for the current one to finish.</summary>
    public bool Ready(long nowPs)
    {
        Advance(nowPs);
        return _pending is null;
    }

    /// <summary>Starts the held frame when the current one's time has elapsed.</summary>
    private void Advance(long nowPs)
    {
        if (_pending is { } held && nowPs >= _busyUntilPs)
        {
            _pending = null;
            // Starts at the old end time, not nowPs, so frames follow with no gap however late
            // this is polled.
            Start(held, _busyUntilPs);
        }
    }

    public static long Duration(byte[] f)
    {
        // Example: f[1] = 50 and f[2] = 0x45 give 50 * 6 = 300 samples, 300 * 1e8 = 3e10 ps, or 30
        // ms.
        long cycle = Math.Max(1, (int)f[1]);
        long silence = (f[2] & 0x3f) + 1;
        return cycle * silence * SamplePs;
    }

    private void Start(byte[] frame, long startPs)
    {
        _executing = frame;
        // Set even when disabled, so Ready and frame timing do not depend on Enabled.
        _busyUntilPs = startPs + Duration(frame);
        if (!Enabled)
        {
            return;
        }

        lock (_lock)
        {
            _queue.Enqueue(new Frame(startPs, _busyUntilPs, frame));
        }
    }

    private void Begin(Mach3Speech.Frame f)
    {
        _active = f;
        _count = 0;
        var b = f.Bytes;
        // Low five bits scaled by 2 to the power of the top three bits: 0x45 gives 5 << 2 = 20, so
        // 0.05.
        _amp = ((b[0] & 31) << (b[0] >> 5)) / 400.0;
        _pitch = Math.Max(1, (int)b[1]);
        // Bit 6 of byte 2 picks pulses when set, noise when clear.
        _voiced = (b[2] & 0x40) != 0;
        for (int s = 0; s < 6; s++)
        {
            // Sections take byte pairs 3-4 through 13-14; filter state is not cleared here, so it
            // carries over from the previous frame.
            _b[s] = Section(b[3 + 2 * s], b[4 + 2 * s], out _a1[s]);
        }
    }

    /// <summary>A section's damping and frequency coefficients from its two frame bytes.</summary>
    private static double Section(byte damping, byte freq, out double a1)
    {
        // acode stays below 0.97 and becomes the weight on y2; damping 64 with freq 0x40 gives
        // 0.485 and a1 = 0.5 * 1.485 * 0.98 = 0.72765.
        double acode = (damping & 127) / 128.0 * 0.97;
        double data = (sbyte)freq / 128.0;
        a1 = data * (1d + acode) * 0.98;
        return acode;
    }

    private double NextSample()
    {
        double x;
        if (_voiced)
        {
            x = _count % _pitch == 0 ? _amp : 0;
        }
        else
        {
            // Feedback from bits 0 and 3 enters at bit 16, and the new low bit chooses plus or
            // minus _amp.
            var bit = (_noiseLfsr ^ (_noiseLfsr >> 3)) & 1;
            _noiseLfsr = (_noiseLfsr >> 1) | (bit << 16);
            x = (_noiseLfsr & 1) != 0 ? _amp : -_amp;
        }

        _count++;
        for (int s = 0; s < 6; s++)
        {
            // Two-pole section y = x + a1 * y1 - b * y2, each section's output feeding the next.
            var y = x + _a1[s] * _y1[s] - _b[s] * _y2[s];
            _y2[s] = _y1[s];
            _y1[s] = y;
            x = y;
        }

        return x;
    }

    /// <summary>Adds the spoken frames to mono at sampleRate. cursorPs is the first sample's time
    /// in picoseconds, on the same clock as the queued frames.</summary>
    public void Render(Span<float> mono, int sampleRate, long cursorPs)
    {
        // Chip samples per output sample: at 48000 Hz about 0.208, so a new chip sample is made
        // roughly every fifth output sample.
        var step = (double)SampleRate / sampleRate;
        for (int i = 0; i < mono.Length; i++)
        {
            var nowPs = cursorPs + (long)(i * 1e12 / sampleRate);
            lock (_lock)
            {
                // If several frames are due, each Begin replaces the last, leaving the latest one
                // active.
                while (_queue.Count > 0 && _queue.Peek().StartPs <= nowPs)
                {
                    Begin(_queue.Dequeue());
                }
            }

            _phase += step;
            while (_phase >= 1)
            {
                _phase--;
                _prevSample = _lastSample;
                if (_active is { } a && nowPs < a.EndPs)
                {
                    _lastSample = NextSample();
                }
                else
                {
                    _active = null;
                    _lastSample = 0;
                    // Silence zeroes the filters so the next frame starts from rest.
                    _y1 = new double[6]; _y2 = new double[6];
                }
            }

            // Interpolates between the last two chip samples by the fractional phase, and adds
            // into mono rather than overwriting it.
            mono[i] += (float)(_prevSample + (_lastSample - _prevSample) * _phase);
        }
    }
}
