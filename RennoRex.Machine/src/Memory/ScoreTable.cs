namespace RennoRex.Machine.Memory;

/// <summary>
/// High-score persistence handled once, by the machine, for every driver that
/// declares a table. The table lives in work RAM; a saved copy is validated,
/// held back until power-on has finished, and only then written in.
/// <list type="bullet">
///   <item>Nothing is loaded at construction; installing the table early would
///         be overwritten by what the game writes during boot.</item>
///   <item>The saved table lands at <see cref="PowerOnDone"/>, which also takes
///         the baseline the game's later changes are compared with.</item>
///   <item>Only the table is read, never the whole of work RAM.</item>
/// </list>
/// </summary>
public sealed class ScoreTable
{
    private readonly byte[] _ram;
    private readonly int _offset;
    private readonly Func<byte[], bool> _isValid;
    private byte[]? _pending;
    private bool _enabled;

    /// <summary>
    /// Arguments are not checked here. An offset or length outside ram throws when Current is first
    /// read.
    /// </summary>
    public ScoreTable(byte[] ram, int offset, int length, Func<byte[], bool> isValid)
    {
        _ram = ram;
        _offset = offset;
        Length = length;
        _isValid = isValid;
    }

    /// <summary>Bytes in the table.</summary>
    public int Length { get; }

    /// <summary>The bytes now in work RAM.</summary>
    public ReadOnlySpan<byte> Current => _ram.AsSpan(_offset, Length);

    /// <summary>The baseline has been taken for this power-cycle.</summary>
    public bool Ready { get; private set; }

    /// <summary>The table as it stood when the baseline was taken.</summary>
    public ReadOnlySpan<byte> Baseline => _baseline;
    private byte[] _baseline = Array.Empty<byte>();

    public bool Enabled => _enabled;

    /// <summary>
    /// The length is checked first, so the validator only ever sees tables of the right size.
    /// </summary>
    public bool IsValid(ReadOnlySpan<byte> table)
        => table.Length == Length && _isValid(table.ToArray());

    /// <summary>
    /// A saved table handed over before the game is ready. The table is
    /// remembered to be applied at <see cref="PowerOnDone"/>; an invalid one is
    /// dropped and the game simply starts from its empty table.
    /// </summary>
    /// <returns>False if the saved table was rejected.</returns>
    public bool Preload(ReadOnlySpan<byte> saved)
    {
        // Set even for an empty or rejected table, so OnReset still captures changes the game
        // makes.
        _enabled = true;
        if (saved.IsEmpty) return true;
        // A rejected table leaves any earlier pending table in place.
        if (!IsValid(saved)) return false;
        // Copied so the caller's buffer may be reused.
        _pending = saved.ToArray();
        return true;
    }

    /// <summary>
    /// Power-on finished: apply any table remembered before the game was ready,
    /// then take the baseline. Idempotent.
    /// </summary>
    public void PowerOnDone()
    {
        if (Ready) return;
        Ready = true;
        // _pending is not cleared, so the same table is written in again at each later power-on
        // until OnReset replaces it.
        if (_pending != null) _pending.CopyTo(_ram, _offset);
        // Taken after the pending table is applied, so the restored table itself does not count as
        // a change.
        _baseline = Current.ToArray();
    }

    /// <summary>
    /// Reset restarts the game, which is what writes its empty table, so the baseline
    /// comparison only holds per power-cycle. A valid change the game has made without
    /// power-cycling is remembered once and applied at the next power-on.
    /// </summary>
    public void OnReset()
    {
        if (_enabled && Ready)
        {
            var now = Current.ToArray();
            // Only a valid table that differs from this power-cycle's baseline replaces the
            // pending one.
            if (_isValid(now) && !now.AsSpan().SequenceEqual(_baseline))
                _pending = now;
        }
        Ready = false;
        // Cleared so the next PowerOnDone takes a fresh baseline.
        _baseline = [];
    }
}
