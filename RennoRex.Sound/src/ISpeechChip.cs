namespace RennoRex.Sound;

/// <summary>
/// A speech chip as a board drives it: a data-bus write, the READY line, a reset and rendering
/// at the host rate. A board wraps a <see cref="Tms5220"/> in one.
/// </summary>
public interface ISpeechChip
{
    /// <summary>READY: high while the chip can take another data write.</summary>
    bool Ready { get; }

    void Reset();

    /// <summary>Data bus write.</summary>
    void WriteData(byte value);

    /// <summary>Renders mono samples at <paramref name="sampleRate"/> Hz.</summary>
    void Render(Span<short> mono, int sampleRate);
}
