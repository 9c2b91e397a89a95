using RennoRex.Machine.Roms;
using TestKit;

namespace RennoRex.Boards.Tests;

/// <summary>What the board tests share: a game's ROM set holding hand-assembled code.</summary>
internal static class BoardKit
{
    /// <summary>
    /// Writes the game's zip into a fresh folder: every file of the definition, each piece of code
    /// placed at its offset in its region, the CRC-32s forged to match. Returns the zip's path.
    /// </summary>
    public static string RomSet(GameDefinition def, params (string Region, int Offset, byte[] Bytes)[] code)
    {
        string dir = Directory.CreateTempSubdirectory("boards-").FullName;
        var files = def.Regions.SelectMany(r => r.Files).Select(f => (f.Name, f.ExpectedFileSize, f.Crc));
        return RomMaker.Build(dir, def.Name, files, name =>
            [.. from r in def.Regions
                from f in r.Files
                where f.Name == name
                from c in code
                where c.Region == r.Name && c.Offset >= f.Offset && c.Offset < f.Offset + f.Size
                select (c.Offset - f.Offset, c.Bytes)]);
    }
}
