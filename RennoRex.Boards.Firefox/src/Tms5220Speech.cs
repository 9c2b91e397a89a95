using RennoRex.Sound;

namespace RennoRex.Boards.Firefox;

/// <summary>The board's speech chip: a <see cref="Tms5220"/> behind the <see cref="ISpeechChip"/>
/// the board drives, with the chip itself reachable for its counters.</summary>
public sealed class Tms5220Speech : ISpeechChip
{
    public Tms5220Speech(int romClockHz) => Chip = new Tms5220(romClockHz);

    public Tms5220 Chip { get; }

    public bool Ready => Chip.Ready;

    public void Reset() => Chip.Reset();

    public void WriteData(byte value) => Chip.WriteData(value);

    public void Render(Span<short> mono, int sampleRate) => Chip.Render(mono, sampleRate);
}
