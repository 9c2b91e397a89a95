using System;

namespace RennoRex.Sound;

/// <summary>
/// Two square-wave alert tones, BEEP and BOOP, around 1 kHz and 300 Hz.
/// Each tone is switched by <see cref="Set"/> and fades in and out linearly
/// instead of starting or stopping abruptly.
/// </summary>
public sealed class BeepTones
{
    public double BeepHz { get; set; }
    public double BoopHz { get; set; }
    public double Gain { get; set; }

    /// <summary>
    /// Volatile so that Set from another thread is seen by Render.
    /// </summary>
    private volatile bool _beep, _boop;

    public BeepTones(double beepHz = 1000, double boopHz = 300, double gain = 0.18)
    { BeepHz = beepHz; BoopHz = boopHz; Gain = gain; }

    public void Set(bool beep, bool boop) { _beep = beep; _boop = boop; }

    private double _phaseBeep, _phaseBoop;
    private float _levelBeep, _levelBoop;

    public void Render(Span<short> mono, int sampleRate)
    {
        // Full-scale fade in 1 ms, to avoid clicks.
        float attack = 1000f / sampleRate;
        // Phases are in cycles. The square wave is high for the first half of each cycle.
        double stepBeep = BeepHz / sampleRate;
        double stepBoop = BoopHz / sampleRate;
        float amp = (float)(Gain * 32767.0);
        // The switches are read once per block, so a Set takes effect at the next Render.
        bool beep = _beep, boop = _boop;

        for (int i = 0; i < mono.Length; i++)
        {
            // At 48 kHz each sample moves the level by about 0.0208, so a full fade takes 48
            // samples. Phases keep running while a tone is silent.
            _levelBeep = Approach(_levelBeep, beep ? 1f : 0f, attack);
            _levelBoop = Approach(_levelBoop, boop ? 1f : 0f, attack);

            float v = 0;
            if (_levelBeep > 0) v += (_phaseBeep < 0.5 ? 1f : -1f) * _levelBeep;
            if (_levelBoop > 0) v += (_phaseBoop < 0.5 ? 1f : -1f) * _levelBoop;
            _phaseBeep += stepBeep; if (_phaseBeep >= 1) _phaseBeep -= 1;
            _phaseBoop += stepBoop; if (_phaseBoop >= 1) _phaseBoop -= 1;

            // This overwrites the buffer rather than adding to it. Both tones at full level reach
            // 2 * Gain of full scale, and the clamp catches gains above 0.5.
            mono[i] = (short)Math.Clamp(v * amp, -32768f, 32767f);
        }
    }

    private static float Approach(float v, float target, float step)
        => v < target ? Math.Min(target, v + step) : Math.Max(target, v - step);
}
