using System;
using System.Collections.Generic;
using Ace.App.Media;

namespace Ace.App.Sound;

/// <summary>
/// Launcher sound cues, synthesised once per kind and played through the SDL stream.
/// </summary>
public sealed class UiSounds : IDisposable
{
    public double Volume { get; set; } = 0.7;
    public bool Enabled { get; set; } = true;

    public const int SampleRate = 44100;
    private readonly Dictionary<UiSound, byte[]> _pcm = new Dictionary<UiSound, byte[]>();
    private Sdl3Stream? _stream;

    /// <summary>Plays one cue; silently does nothing when sound is off or unavailable.</summary>
    public void Play(UiSound sound)
    {
        if (!Enabled) return;
        if (!SdlLifetime.Running) return;
        // The stream opens lazily on the first cue and reopens after Release().
        if (_stream == null) _stream = new Sdl3Stream(SampleRate, 1);
        if (!_stream.IsOpen) return;

        if (!_pcm.TryGetValue(sound, out var pcm))
            _pcm[sound] = pcm = ToBytes(Make(sound));
        // Gain is set on every play, so a Volume change takes effect on the next cue.
        _stream.Gain = (float)Volume;
        _stream.Put(pcm, pcm.Length);
    }

    /// <summary>Ends the sound session: frees the stream, which the next cue reopens.</summary>
    public void Release()
    {
        _stream?.Dispose();
        _stream = null;
    }

    public void Dispose() => Release();

    private static byte[] ToBytes(short[] pcm)
    {
        // Two bytes per 16-bit sample, copied in the host's byte order.
        var b = new byte[pcm.Length * 2];
        System.Buffer.BlockCopy(pcm, 0, b, 0, b.Length);
        return b;
    }

    private static short[] Make(UiSound sound)
    {
        switch (sound)
        {
            case UiSound.Move:   return Blip(0.045, 1250, 1250, 0.32, 70);
            case UiSound.Select: return Two(Blip(0.060, 660, 660, 0.36, 35),
                                            Blip(0.090, 990, 990, 0.36, 30), 0.05);
            case UiSound.Back:   return Blip(0.120, 720, 420, 0.34, 22);
            default:             return Array.Empty<short>();
        }
    }

    /// <summary>A decaying sine with a little harmonic, sliding f0→f1, peak-limited and
    /// tail-faded so the component can never clip or click.</summary>
    private static short[] Blip(double seconds, double f0, double f1, double amp, double decay)
    {
        const double rate = SampleRate;
        // For example, Move lasts 0.045 s × 44100 = 1984 samples, truncated.
        int n = (int)(seconds * rate);
        var buf = new double[n];
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / rate;
            double f = f0 + (f1 - f0) * (i / (double)n);
            phase += 2 * Math.PI * f / rate;
            // A 3 ms attack ramp (about 132 samples) times an exponential decay, plus a second
            // harmonic at one fifth strength.
            buf[i] = amp * Math.Min(1.0, t / 0.003) * Math.Exp(-decay * t) * (Math.Sin(phase) + 0.2 * Math.Sin(2 * phase));
        }
        return ToPcm(buf);
    }

    /// <summary>Overlaps <paramref name="b"/> onto <paramref name="a"/> starting at
    /// <paramref name="gap"/> seconds in, then limits the pair as one.</summary>
    private static short[] Two(short[] a, short[] b, double gap)
    {
        // For Select, 0.05 s is 2205 samples; b has 3969 samples, so the buffer holds 6174 and the
        // two tones overlap for 441.
        int off = (int)(gap * SampleRate);
        var buf = new double[Math.Max(a.Length, off + b.Length)];
        // Back to a ±1 scale so ToPcm limits the summed pair.
        for (int i = 0; i < a.Length; i++) buf[i] += a[i] / 32768.0;
        for (int i = 0; i < b.Length; i++) buf[off + i] += b[i] / 32768.0;
        return ToPcm(buf);
    }

    /// <summary>Scales the peak down to 0.85 when it is above, fades the last ~8 ms and quantises to int16.</summary>
    private static short[] ToPcm(double[] buf)
    {
        double peak = 0;
        foreach (var v in buf) peak = Math.Max(peak, Math.Abs(v));
        // Only ever scales down; a quiet buffer keeps its level.
        double k = peak > 0.85 ? 0.85 / peak : 1.0;
        // 352 samples is about 8 ms at 44100 Hz; a shorter buffer fades over its whole length, and
        // the last sample always ends at zero.
        int tail = Math.Min(buf.Length, 352);
        var pcm = new short[buf.Length];
        for (int i = 0; i < buf.Length; i++)
        {
            int rem = buf.Length - 1 - i;
            double fade = rem < tail ? rem / (double)tail : 1.0;
            // The clamp keeps rounding from overflowing short.
            pcm[i] = (short)Math.Round(Math.Max(-1.0, Math.Min(1.0, buf[i] * k * fade)) * 32767);
        }
        return pcm;
    }
}
