using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;

namespace RennoRex.Boards.Badlands;

/// <summary>The ROM set: read from a real <c>badlands.zip</c> by its names and checksums.</summary>
public sealed record BadlandsRoms(byte[] Program, byte[] Chars, byte[] Palette);

public static class BadlandsGame
{
    public const string Name = "badlands";
    public const string Title = "Badlands";
    public const string ZipName = "badlands.zip";

    /// <summary>Loads the ROM set from a <c>badlands.zip</c>, or from a directory holding that
    /// zip or an already-extracted copy under the same names.</summary>
    public static BadlandsRoms LoadRoms(string zipOrFolder)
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
        return new BadlandsRoms(result.GetRegion("maincpu"), result.GetRegion("chars"), result.GetRegion("palette"));
    }

    private static BadlandsRoms LoadLoose(string folder)
    {
        Dictionary<string, byte[]> regions = new();
        foreach (RomRegion region in Definition.Regions)
        {
            // Any region bytes that no file covers stay zero.
            byte[] assembled = new byte[region.Size];
            foreach (RomFile file in region.Files)
            {
                // A missing file throws from File.ReadAllBytes, so every file in the table must be
                // present.
                byte[] entry = File.ReadAllBytes(Path.Combine(folder, file.Name));
                if (entry.Length != file.Size)
                {
                    throw new InvalidDataException($"{file.Name}: expected {file.Size} bytes, found {entry.Length}");
                }
                // The size and CRC-32 must both match; a file that fails either stops the whole
                // load.
                if (Crc32.Compute(entry) != file.Crc)
                {
                    throw new InvalidDataException($"{file.Name}: checksum mismatch");
                }
                entry.CopyTo(assembled, file.Offset);
            }
            regions[region.Name] = assembled;
        }
        // The region names must match those in the Definition table.
        return new BadlandsRoms(regions["maincpu"], regions["chars"], regions["palette"]);
    }

    /// <summary>The region and file table: the two program EPROMs, the character EPROM, and the
    /// colour PROM.</summary>
    public static GameDefinition Definition { get; } = new(
        Name,
        [
            new RomRegion("maincpu", ProgramSize, new RomFile[]
            {
                new("badlands.a13", 0, 0x2000, 0xA44776D6),
                new("badlands.a14", 0x2000, 0x2000, 0x82CB4614)
            }),
            new RomRegion("chars", CharSize, new RomFile[]
            {
                new("badlands.c8", 0, CharSize, 0x590209FE)
            }),
            new RomRegion("palette", PaletteSize, new RomFile[]
            {
                new("badlands.c4", 0, 32, 0x6757BE8D)
            })
        ],
        "Badlands, program, character and colour ROMs");

    /// <summary>The program, mapped at $C000-$FFFF.</summary>
    public const int ProgramSize = 0x4000;

    /// <summary>The character EPROM.</summary>
    public const int CharSize = 0x2000;

    /// <summary>The colour PROM.</summary>
    public const int PaletteSize = 32;
}
