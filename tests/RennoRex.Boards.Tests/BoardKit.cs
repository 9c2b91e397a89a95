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
        => RomMaker.ForGame(def, Directory.CreateTempSubdirectory("boards-").FullName, code);
}
