using RennoRex.Singe;

namespace RennoRex.App.Audio;

/// <summary>
/// Mixes the game's own sounds onto the disc audio: the WAV sounds a Singe script loads and
/// plays (<see cref="ISoundService"/>), up to a fixed number at once, and an
/// <see cref="ExtraSource"/> such as a board's sound chips.
/// </summary>
/// <remarks>
/// <see cref="MixInto"/> runs on the audio thread, the service calls on the game's; a lock
/// keeps the voices consistent between them. <see cref="Completed"/> is raised on the audio
/// thread.
/// </remarks>
public sealed class SoundMixer : ISoundService
{
    private readonly object _lock = new();
    private readonly int _rate;
    private readonly Voice[] _voices;
    private readonly List<short[]> _sounds = new();
    private readonly List<double> _volumes = new();
    private readonly List<int> _finished = new();
    private long _started;

    private sealed class Voice
    {
        public int Sound;          // 0 = free
        public int Position;       // index into the interleaved samples
        public long StartedAt;     // play order, to pick the oldest voice when all are busy
    }

    /// <param name="sampleRate">The output rate; loaded sounds are converted to it.</param>
    /// <param name="channels">How many sounds can play at the same time.</param>
    public SoundMixer(int sampleRate, int channels)
    {
        _rate = sampleRate;
        _voices = new Voice[Math.Max(1, channels)];
        for (int i = 0; i < _voices.Length; i++) _voices[i] = new Voice();
    }

    /// <summary>Added onto every block after the sounds; null for none.</summary>
    public MixSource? ExtraSource { get; set; }

    /// <summary>Sounds started since the mixer was made.</summary>
    public long SoundsPlayed { get; private set; }

    /// <summary>A playing sound ran to its end; the handle <see cref="Load"/> gave.</summary>
    public event Action<int>? Completed;

    /// <summary>
    /// Reads a WAV file; the handle counts from 1. A file that cannot be read throws, which the
    /// Singe host treats by its missing-asset policy.
    /// </summary>
    public int Load(string path)
    {
        var samples = WavReader.ReadStereo(path, _rate);
        lock (_lock)
        {
            _sounds.Add(samples);
            _volumes.Add(1.0);
            return _sounds.Count;
        }
    }

    /// <summary>Starts a sound from its beginning on a free voice, or on the oldest one when all are busy.</summary>
    public void Play(int sound)
    {
        lock (_lock)
        {
            if (sound < 1 || sound > _sounds.Count) return;
            Voice? pick = null;
            foreach (var v in _voices)
            {
                if (v.Sound == 0) { pick = v; break; }
                if (pick is null || v.StartedAt < pick.StartedAt) pick = v;
            }
            pick!.Sound = sound;
            pick.Position = 0;
            pick.StartedAt = ++_started;
            SoundsPlayed++;
        }
    }

    /// <summary>Stops every voice playing the sound; a stopped sound does not report completion.</summary>
    public void Stop(int sound)
    {
        lock (_lock)
        {
            foreach (var v in _voices)
                if (v.Sound == sound) v.Sound = 0;
        }
    }

    /// <summary>The sound's own level, 0 to 1; it applies to the voices already playing too.</summary>
    public void SetVolume(int sound, double volume)
    {
        lock (_lock)
        {
            if (sound < 1 || sound > _sounds.Count) return;
            _volumes[sound - 1] = Math.Clamp(double.IsNaN(volume) ? 0 : volume, 0, 1);
        }
    }

    /// <summary>Adds the playing sounds and then <see cref="ExtraSource"/> onto an interleaved stereo block.</summary>
    public void MixInto(Span<short> stereo)
    {
        lock (_lock)
        {
            foreach (var v in _voices)
            {
                if (v.Sound == 0) continue;
                var samples = _sounds[v.Sound - 1];
                double gain = _volumes[v.Sound - 1];
                int n = Math.Min(stereo.Length, samples.Length - v.Position);
                for (int i = 0; i < n; i++)
                    stereo[i] = (short)Math.Clamp(stereo[i] + samples[v.Position + i] * gain, short.MinValue, short.MaxValue);
                v.Position += n;
                if (v.Position >= samples.Length)
                {
                    _finished.Add(v.Sound);
                    v.Sound = 0;
                }
            }
        }
        ExtraSource?.Invoke(stereo);
        // Raised outside the lock, so a handler may start another sound at once.
        if (_finished.Count > 0)
        {
            foreach (int sound in _finished) Completed?.Invoke(sound);
            _finished.Clear();
        }
    }

    /// <summary>
    /// Applies the disc's channel switches to an interleaved stereo block: both on leaves it as
    /// it is, both off silences it, and one alone is sent to both speakers.
    /// </summary>
    public static void ApplyChannelMask(Span<short> stereo, bool left, bool right)
    {
        if (left && right) return;
        for (int i = 0; i + 1 < stereo.Length; i += 2)
        {
            short s = left ? stereo[i] : right ? stereo[i + 1] : (short)0;
            stereo[i] = s;
            stereo[i + 1] = s;
        }
    }
}
