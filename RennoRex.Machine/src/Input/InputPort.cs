using RennoRex.Machine.Memory;

namespace RennoRex.Machine.Input;

/// <summary>
/// A memory-mapped input port: a byte-wide read handler backed by inputs.
/// </summary>
/// <remarks>
/// Each defined bit tracks a logical pressed state. The value the game reads is the
/// pressed state XOR <c>_activeLow</c> for the defined bits, with the remaining bits
/// taken from the port's unused-bit level — so with nothing pressed every defined bit
/// reads inactive.
/// </remarks>
public sealed class InputPort
{
    private readonly byte _unused;
    private byte _defined;     // bits with a registered InputBit
    /// <summary>
    /// The game sees (pressed XOR _activeLow) on defined bits. With unusedBits 0xC0 and bits 0-5
    /// defined active low, nothing pressed reads 0xFF and pressing bit 0 reads 0xFE.
    /// </summary>
    private byte _activeLow;   // bits whose InputBit is active low
    private byte _pressed;     // logical pressed state per bit (press/release events)
    /// <summary>
    /// Created once on first use, so Handler returns the same delegate instance every time.
    /// </summary>
    private ReadHandler? _handler;
    private readonly List<InputBit> _bits = new();

    /// <param name="unusedBits">Level of the bits that have no defined input, e.g. 0xC0
    /// for a port with six inputs. Unused bits always read as this level, like tied
    /// pins.</param>
    public InputPort(string name, byte unusedBits = 0xFF)
    {
        Name = name;
        // Kept as given. Value masks it with the inverse of _defined, so any set bits that overlap
        // a defined input are ignored.
        _unused = unusedBits;
    }

    public string Name { get; }
    public IReadOnlyList<InputBit> Bits => _bits;

    /// <summary>
    /// Declares a bit of this port. <paramref name="activeLow"/> selects a pull-up
    /// style switch whose active level is 0.
    /// </summary>
    public InputBit Define(string name, int bit, bool activeLow = false)
    {
        if (bit is < 0 or > 7)
            throw new ArgumentOutOfRangeException(nameof(bit));
        // Two inputs sharing a bit would share one mask, and releasing either would clear the
        // other's pressed state.
        if ((_defined & (1 << bit)) != 0)
            throw new ArgumentException($"Bit {bit} of port '{Name}' is already defined.");
        // Names compare case-insensitively, as the indexer and TryGet do, so a name differing only
        // in case could never be looked up.
        if (_bits.Exists(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"Input '{name}' is already defined on port '{Name}'.");
        var input = new InputBit(this, name, bit, activeLow);
        _bits.Add(input);
        _defined |= input.Mask;
        if (activeLow)
            _activeLow |= input.Mask;
        return input;
    }

    public InputBit this[string name] =>
        _bits.Find(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException($"Port '{Name}' has no input '{name}'.");

    public bool TryGet(string name, out InputBit bit)
    {
        // When no input matches, bit is null despite its non-nullable type, so callers must check
        // the return value.
        bit = _bits.Find(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))!;
        return bit != null;
    }

    /// <summary>Logical pressed bits (bit set = pressed), before the level inversion.</summary>
    internal byte PressedMask => _pressed;

    internal void SetPressed(byte mask, bool down)
    {
        // Bits outside the defined set can be stored here, but Value never exposes them.
        if (down) _pressed |= mask;
        else _pressed &= (byte)~mask;
    }

    /// <summary>The byte the CPU reads right now.</summary>
    public byte Value => (byte)((_unused & ~_defined) | ((_pressed ^ _activeLow) & _defined));

    /// <summary>Sets the defined bits from a raw level byte, as the game would read it.</summary>
    public void SetRaw(byte level) => _pressed = (byte)((level ^ _activeLow) & _defined);

    /// <summary>
    /// Every defined bit then reads its inactive level: 1 for active-low bits, 0 for the others.
    /// </summary>
    public void ReleaseAll() => _pressed = 0;

    /// <summary>
    /// Handler for attachment to a space. Because it reads <see cref="Value"/> at access
    /// time, the port reflects input events that occur between CPU instructions.
    /// </summary>
    public ReadHandler Handler => _handler ??= _ => Value;
}
