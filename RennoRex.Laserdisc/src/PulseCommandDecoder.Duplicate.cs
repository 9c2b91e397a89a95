namespace RennoRex.Laserdisc;

/// <summary>Pulse-width demodulation of a variable-separation command byte.</summary>
public sealed class PulseCommandDecoder
{
    /// <summary>
    /// A gap between successive pulses of up to _zeroMaxPs is a 0 bit, up to _oneMaxPs a 1 bit, and
    /// at least _separatorMinPs a separator. Gaps between the one and separator limits count as
    /// bad.
    /// </summary>
    private readonly long _zeroMaxPs;
    private readonly long _oneMaxPs;
    private readonly long _separatorMinPs;
    private int _value;
    private int _separatorPulses;
    private long _lastPulsePs = -1L;

    public long ByteCount { get; private set; }
    public long BadSeparatorCount { get; private set; }
    public event Action<long, int>? FrameDecoded;

    public PulseCommandDecoder(long zeroMaxPs, long oneMaxPs, long separatorMinPs)
    {
        // Thresholds must rise strictly so the three gap classes cannot overlap. The exception
        // names zeroMaxPs whichever one fails.
        if (zeroMaxPs <= 0 || oneMaxPs <= zeroMaxPs || separatorMinPs <= oneMaxPs)
            throw new ArgumentOutOfRangeException(nameof(zeroMaxPs), "Expected 0 < zero < one < separator.");
        _zeroMaxPs = zeroMaxPs;
        _oneMaxPs = oneMaxPs;
        _separatorMinPs = separatorMinPs;
    }

    public void Reset()
    {
        _value = 0;
        _separatorPulses = 0;
        _lastPulsePs = -1L;
    }

    public void Burst(long cyclePs)
    {
        // The first pulse after Reset or after a completed byte only sets the time reference.
        if (_lastPulsePs >= 0)
        {
            var delta = cyclePs - _lastPulsePs;
            if (delta <= _zeroMaxPs)
            {
                // Bits shift in most significant first.
                _value <<= 1;
                _separatorPulses = 0;
            }
            else if (delta <= _oneMaxPs)
            {
                _value = (_value << 1) | 1;
                _separatorPulses = 0;
            }
            else if (delta >= _separatorMinPs)
            {
                _separatorPulses++;
                // Two separator gaps in a row end the byte: the value is emitted and timing
                // restarts from the next pulse.
                if (_separatorPulses == 2)
                {
                    ByteCount++;
                    FrameDecoded?.Invoke(cyclePs, _value);
                    _value = 0;
                    _separatorPulses = 0;
                    _lastPulsePs = -1L;
                    return;
                }
                if (_separatorPulses > 2)
                    BadSeparatorCount++;
            }
            else
                BadSeparatorCount++;
        }
        _lastPulsePs = cyclePs;
    }
}
