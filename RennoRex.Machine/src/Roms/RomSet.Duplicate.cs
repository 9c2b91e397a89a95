namespace RennoRex.Machine.Roms;

public enum RomSetStatus
{
    /// <summary>No ZIP for this set at all.</summary>
    NotFound,
    /// <summary>Some required ROMs are missing or corrupt.</summary>
    Incomplete,
    /// <summary>Every required ROM verified.</summary>
    Complete,
}
