/*
 * Describes the five 8 KiB program chips that together fill the 40 KiB main CPU region, each with
 * its offset, size and CRC-32, and loads them into one byte array. LoadRom hands a zip, or a
 * folder holding cliff.zip, to RomLoader, and otherwise assembles loose chip files from the folder
 * itself.
 */
using RennoRex.Machine.Roms;

namespace RennoRex.Boards.Cliff;

// Cliff Hanger's program ROM set and its loader.
public static class CliffGame
{
    public const string Name = "cliff";
    public const string Title = "Cliff Hanger";

    public const string Region = "maincpu";
    public const int RomSize = 0xA000;
    public const string ZipName = "cliff.zip";

    // The program ROMs: five 8 KiB chips.
    public static GameDefinition Definition { get; } = new(Name,
    [
        new RomRegion(Region, RomSize,
        [
            new RomFile("cliff_u1.bin", 0x0000, 0x02000, 0xA86EC38F),
            new RomFile("cliff_u2.bin", 0x2000, 0x02000, 0xB8D33B6B),
            new RomFile("cliff_u3.bin", 0x4000, 0x02000, 0x75A64CD2),
            new RomFile("cliff_u4.bin", 0x6000, 0x02000, 0x906B2AF1),
            new RomFile("cliff_u5.bin", 0x8000, 0x02000, 0x5922E710),
        ]),
    ], Description: "Cliff Hanger, program ROMs");

    // The whole set as one region, from a zip, or from a folder holding the zip or
    // the loose files.
    public static byte[] LoadRom(string zipOrFolder)
    {
        var path = zipOrFolder;
        if (Directory.Exists(path))
        {
            var zip = Path.Combine(path, ZipName);
            if (!File.Exists(zip)) return LoadLoose(path);
            path = zip;
        }

        var result = RomLoader.Load(Definition, path);
        result.ThrowIfFailed();
        return result.GetRegion(Region);
    }

    private static byte[] LoadLoose(string folder)
    {
        var rom = new byte[RomSize];
        // Each chip is size- and CRC-checked before being copied at its offset; the five offsets
        // and sizes cover the whole region, and a missing file makes File.ReadAllBytes throw.
        foreach (var file in Definition.Regions[0].Files)
        {
            var data = File.ReadAllBytes(Path.Combine(folder, file.Name));
            if (data.Length != file.Size)
                throw new InvalidDataException($"{file.Name}: expected {file.Size} bytes, found {data.Length}");
            if (Crc32.Compute(data) != file.Crc)
                throw new InvalidDataException($"{file.Name}: checksum mismatch");
            data.CopyTo(rom, file.Offset);
        }
        return rom;
    }
}
