using RennoRex.Machine.Roms;

namespace RennoRex.Boards.Sdq;

/// <summary>The ROM set: read from a real <c>sdq.zip</c> by its names and checksums.</summary>
public sealed record SdqRoms(byte[] Program, byte[] Chars, byte[] Palette);

public static class SdqGame
{
    public const string Name = "sdq";
    public const string Title = "Super Don Quix-ote";
    public const string ZipName = "sdq.zip";

    /// <summary>Loads the ROM set from a <c>sdq.zip</c>, or from a directory holding that
    /// zip or an already-extracted copy under the same names.</summary>
    public static SdqRoms LoadRoms(string zipOrFolder)
    {
        string path = zipOrFolder;
        // In a folder, the zip takes precedence over loose files of the same names.
        if (Directory.Exists(path))
        {
            string zip = Path.Combine(path, ZipName);
            if (File.Exists(zip)) path = zip;
            else return LoadLoose(path);
        }
        RomLoadResult result = RomLoader.Load(Definition, path);
        result.ThrowIfFailed();
        return new SdqRoms(result.GetRegion("maincpu"), result.GetRegion("chars"), result.GetRegion("palette"));
    }

    private static SdqRoms LoadLoose(string folder)
    {
        Dictionary<string, byte[]> regions = new();
        foreach (RomRegion region in Definition.Regions)
        {
            byte[] assembled = new byte[region.Size];
            foreach (RomFile file in region.Files)
            {
                // A missing file throws from File.ReadAllBytes; size and CRC-32 must both match.
                byte[] entry = File.ReadAllBytes(Path.Combine(folder, file.Name));
                if (entry.Length != file.Size)
                {
                    throw new InvalidDataException($"{file.Name}: expected {file.Size} bytes, found {entry.Length}");
                }
                if (Crc32.Compute(entry) != file.Crc)
                {
                    throw new InvalidDataException($"{file.Name}: checksum mismatch");
                }
                entry.CopyTo(assembled, file.Offset);
            }
            regions[region.Name] = assembled;
        }
        return new SdqRoms(regions["maincpu"], regions["chars"], regions["palette"]);
    }

    /// <summary>The region and file table of the long-scene set: the program EPROM, the
    /// character EPROM and the colour PROM.</summary>
    public static GameDefinition Definition { get; } = new(
        Name,
        [
            new RomRegion("maincpu", ProgramSize, new RomFile[]
            {
                new("sdq-prog.bin", 0, ProgramSize, 0x96B931E2)
            }),
            new RomRegion("chars", CharSize, new RomFile[]
            {
                new("sdq-char.bin", 0, CharSize, 0x5FB0E440)
            }),
            new RomRegion("palette", PaletteSize, new RomFile[]
            {
                new("sdq-cprm.bin", 0, PaletteSize, 0x96701569)
            })
        ],
        "Super Don Quix-ote, program, character and colour ROMs");

    /// <summary>The program, mapped at $0000-$3FFF.</summary>
    public const int ProgramSize = 0x4000;

    /// <summary>The character EPROM: 256 characters of 32 bytes.</summary>
    public const int CharSize = 0x2000;

    /// <summary>The colour PROM: two banks of 16 colours.</summary>
    public const int PaletteSize = 32;
}
