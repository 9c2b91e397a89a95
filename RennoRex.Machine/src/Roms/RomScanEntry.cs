namespace RennoRex.Machine.Roms;

/// <summary>Result of checking one game.</summary>
public sealed record RomScanEntry(
    string Game,
    RomSetStatus Status,
    string? ZipPath,
    int FilesOk,
    int FilesRequired,
    IReadOnlyList<RomProblem> Problems);
