using RennoRex.Boards.Lair;

namespace RennoRex.App.Rom;

/// <summary>
/// Mixes a board's laserdisc-sound-path audio into a player block's output. The Board
/// plumbs the LD ROM's 140 (FIFO-in) writes — disc-message-triggered SpeechChips, the
/// Cliff SFX2A — onto channel 4; this renders it into the same stereo block the games'
/// CPUs feed, and the block's ONE WaveOut carries both.
/// </summary>
public sealed class BoardAudioSource
{
    public const double Knee = 0.7;

    /// <summary>
    /// The board audio's own soft limiter: transparent below the knee (0.7 of full scale),
    /// tanh'd above.
    /// </summary>
    public static short SoftLimit(double v)
    {
        // Example: v = 0.85 of full scale gives (0.85-0.7)/0.3 = 0.5, tanh ≈ 0.462, and a ≈ 0.839,
        // about 27479. Even twice full scale stays just under 1.0.
        var a = Math.Abs(v) / 32767.0;
        if (a > Knee)
            a = Knee + (1.0 - Knee) * Math.Tanh((a - Knee) / (1.0 - Knee));

        return (short)Math.Clamp(Math.Round(Math.Sign(v) * a * 32767.0), -32768, 32767);
    }

    private readonly LairFamilyBoard _board;
    private readonly int _rate;
    private short[] _mono = new short[4096];

    public BoardAudioSource(LairFamilyBoard board, int sampleRate, double gain)
    {
        _board = board;
        _rate = sampleRate;
        Gain = (float)gain;
    }

    /// <summary>Linear pre-mix gain, applied to the board audio before it is added to the block.</summary>
    public float Gain { get; set; }

    /// <summary>Render this block's board audio and ADD it onto <paramref name="stereo"/>
    /// (the game audio the host just pulled). Silent board samples leave it untouched.</summary>
    public void MixInto(Span<short> stereo)
    {
        // Samples are interleaved L/R, so count is frames and an odd trailing sample is left
        // alone.
        var count = stereo.Length / 2;
        if (count == 0) return;
        // The buffer only grows and is reused across blocks.
        if (_mono.Length < count) _mono = new short[count];

        var mono = _mono.AsSpan(0, count);
        _board.RenderAudio(mono, _rate);

        var gain = Gain;
        for (int i = 0; i < count; i++)
        {
            // Where board audio is silent, game samples pass through without the limiter.
            if (mono[i] == 0) continue;
            // The sum is in double, so it can exceed the short range before SoftLimit folds it
            // back.
            double add = mono[i] * gain;
            stereo[2 * i] = SoftLimit(stereo[2 * i] + add);
            stereo[2 * i + 1] = SoftLimit(stereo[2 * i + 1] + add);
        }
    }
}
