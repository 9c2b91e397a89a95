namespace RennoRex.Boards.Interstellar;

/// <summary>The board's programs, tile ROMs and colour PROMs.</summary>
public sealed record InterstellarRoms(
    byte[] Program,
    byte[] Controller,
    byte[] Sound,
    byte[] Tiles,
    byte[] Proms);
