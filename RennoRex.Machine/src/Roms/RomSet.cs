namespace RennoRex.Machine.Roms;

/// <summary>Disposition of a ROM in a set.</summary>
[Flags]
public enum RomFileFlags
{
    /// <summary>
    /// A file with no flags is required, and a hash mismatch is an error.
    /// </summary>
    None = 0,
    /// <summary>A missing file is tolerated, not an error.</summary>
    Optional = 1 << 0,
    /// <summary>Known-bad dump. CRC/SHA-1 mismatches downgrade from error to warning.</summary>
    BadDump = 1 << 1,
    /// <summary>No dump exists. The file is reported as missing rather than corrupt.</summary>
    NoDump = 1 << 2,
    /// <summary>Provided by the parent set — not part of this ZIP by design.</summary>
    Merged = 1 << 3,
}

public enum RomProblemKind { ZipUnreadable, InvalidDefinition, Missing, WrongSize, BadCrc, BadSha1, NoDump }

/// <summary>
/// Hash mismatches on a BadDump file are reported as Warning rather than Error.
/// </summary>
public enum RomProblemSeverity { Warning, Error }
