namespace RennoRex.Machine.Roms;

/// <summary>One file a game needs from its ROM set: its name, size and CRC32.</summary>
/// <param name="Name">The file path inside the set.</param>
/// <param name="Size">The number of bytes the file has once extracted.</param>
/// <param name="Crc32">The CRC32 of the file.</param>
public sealed record RomFileInfo(string Name, int Size, uint Crc32);
