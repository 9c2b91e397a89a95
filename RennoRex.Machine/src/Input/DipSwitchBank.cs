using RennoRex.Machine.Memory;

namespace RennoRex.Machine.Input;

/// <summary>One DIP switch setting: its name and the bits it contributes to the byte.
/// <see cref="Value"/> is what the field's bits read as when this setting is selected.</summary>
public readonly record struct DipOption(string Name, byte Value);

/// <summary>
/// A named DIP-switch field: one or more bits of the port byte, with the settings
/// it can take.
/// </summary>
public sealed class DipField
{
    private readonly DipSwitchBank _bank;

    internal DipField(DipSwitchBank bank, string name, byte mask, DipOption[] options, int defaultIndex)
    {
        _bank = bank;
        Name = name;
        Mask = mask;
        Options = options;
        DefaultIndex = defaultIndex;
        SelectedIndex = defaultIndex;
    }

    public string Name { get; }
    public byte Mask { get; }
    public IReadOnlyList<DipOption> Options { get; }
    public int DefaultIndex { get; }
    public int SelectedIndex { get; private set; }
    public DipOption Selected => Options[SelectedIndex];

    /// <summary>Selects a setting by name (case-insensitive). An unknown name throws
    /// and lists the known settings.</summary>
    public void Select(string option)
    {
        for (int i = 0; i < Options.Count; i++)
        {
            if (string.Equals(Options[i].Name, option, StringComparison.OrdinalIgnoreCase))
            {
                SelectedIndex = i;
                // Recomputed at once, so the port reads the new setting on the next access.
                _bank.Recompute();
                return;
            }
        }
        // An unknown name leaves the current selection unchanged.
        throw new ArgumentException($"DIP field '{Name}' has no setting '{option}'. Known: {string.Join(", ", Options.Select(o => o.Name))}.");
    }

    public void Select(int index)
    {
        // The unsigned compare rejects negative indexes as well.
        if ((uint)index >= (uint)Options.Count) throw new ArgumentOutOfRangeException(nameof(index));
        SelectedIndex = index;
        _bank.Recompute();
    }
}

/// <summary>
/// A set of switches sharing one port address. <see cref="Value"/> is the byte the
/// hardware would supply: unused bits take the bank's unused-bit value, each
/// <see cref="DipField"/> drives only its own mask, so two fields in one port never
/// interfere with each other.
/// </summary>
public sealed class DipSwitchBank
{
    private readonly byte _unused;
    private readonly List<DipField> _fields = new();
    private byte _defined;
    private ReadHandler? _handler;

    public DipSwitchBank(string name, byte unusedBits = 0xFF)
    {
        Name = name;
        _unused = unusedBits;
        // With no fields yet, every bit reads as the unused value.
        Value = unusedBits;
    }

    public string Name { get; }
    public IReadOnlyList<DipField> Fields => _fields;
    public byte Value { get; private set; }

    /// <summary>Defines a field. <paramref name="mask"/> must not overlap another field.</summary>
    public DipField AddField(string name, byte mask, string defaultOption, params DipOption[] options)
    {
        if (mask == 0) throw new ArgumentException("Mask must not be zero.", nameof(mask));
        // Fields must be disjoint because Recompute ORs their values together.
        if ((_defined & mask) != 0) throw new ArgumentException($"Field '{name}' overlaps another field of bank '{Name}'.");
        if (_fields.Exists(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"Field '{name}' already exists in bank '{Name}'.");
        if (options.Length == 0) throw new ArgumentException("At least one option is required.", nameof(options));
        int defaultIndex = -1;
        for (int i = 0; i < options.Length; i++)
        {
            // An option may only set bits inside its mask. Otherwise it would leak into a
            // neighbouring field.
            if ((options[i].Value & ~mask) != 0)
                throw new ArgumentException($"Option '{options[i].Name}' of '{name}' sets bits outside the mask.");
            // If several options share the default's name, the last one wins.
            if (string.Equals(options[i].Name, defaultOption, StringComparison.OrdinalIgnoreCase))
                defaultIndex = i;
        }
        if (defaultIndex < 0) throw new ArgumentException($"Default '{defaultOption}' is not one of the options of '{name}'.");

        // Cloned so later changes to the caller's array cannot alter the field.
        var field = new DipField(this, name, mask, (DipOption[])options.Clone(), defaultIndex);
        _fields.Add(field);
        _defined |= mask;
        Recompute();
        return field;
    }

    /// <summary>One switch. <paramref name="onIsLow"/> for the common open-collector style
    /// where ON reads as 0; <c>false</c> when ON reads as 1.</summary>
    public DipField AddSwitch(string name, int bit, bool onIsLow = true, bool defaultOn = false)
    {
        // Bits 8 to 31 give a zero mask after the byte cast, and AddField rejects it.
        byte mask = (byte)(1 << bit);
        // With onIsLow, bit 3 gives On = 0x00 and Off = 0x08.
        byte onVal = onIsLow ? (byte)0 : mask;
        byte offVal = onIsLow ? mask : (byte)0;
        return AddField(name, mask, defaultOn ? "On" : "Off", new DipOption("On", onVal), new DipOption("Off", offVal));
    }

    public DipField this[string name] =>
        _fields.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException($"Bank '{Name}' has no field '{name}'.");

    public void Select(string field, string option) => this[field].Select(option);

    /// <summary>Applies a field→setting map (e.g. a <c>machine.ini</c> section).
    /// Unknown field names are ignored.</summary>
    public void Apply(IReadOnlyDictionary<string, string> settings)
    {
        // An unknown setting name throws partway through. Fields applied before it keep their new
        // settings.
        foreach (var kv in settings)
        {
            var field = _fields.Find(f => string.Equals(f.Name, kv.Key, StringComparison.OrdinalIgnoreCase));
            if (field != null) field.Select(kv.Value);
        }
    }

    /// <summary>
    /// Uses the fields' own names and the selected setting names, so the result can be passed back
    /// to Apply.
    /// </summary>
    public Dictionary<string, string> Snapshot()
        => _fields.ToDictionary(f => f.Name, f => f.Selected.Name);

    public void ResetToDefaults()
    {
        foreach (var f in _fields) f.Select(f.DefaultIndex);
    }

    internal void Recompute()
    {
        // Example: unused 0xFF, defined mask 0x0F and selected values 0x05 give 0xF0 | 0x05 =
        // 0xF5.
        int v = _unused & ~_defined;
        foreach (var f in _fields) v |= f.Selected.Value;
        Value = (byte)v;
    }

    /// <summary>The port handler: reads always see the current <see cref="Value"/>.</summary>
    public ReadHandler Handler => _handler ??= _ => Value;
}

/// <summary>
/// One input bit as the hardware sees it. Most arcade inputs are active-low and
/// read through a port nobody writes; <see cref="ActiveLow"/> records that so
/// callers never have to remember which polarity a given game uses.
/// </summary>
public sealed class InputBit
{
    private readonly InputPort _port;

    internal InputBit(InputPort port, string name, int bit, bool activeLow)
    {
        _port = port;
        Name = name;
        Bit = bit;
        Mask = (byte)(1 << bit);
        ActiveLow = activeLow;
    }

    public string Name { get; }
    public int Bit { get; }
    public byte Mask { get; }
    /// <summary>True when the bit reads as 0 while pressed (most arcade inputs).</summary>
    public bool ActiveLow { get; }

    public bool Pressed
    {
        // Compares against the port's pressed mask. ActiveLow is not consulted here.
        get => (_port.PressedMask & Mask) != 0;
        set => _port.SetPressed(Mask, value);
    }
}
