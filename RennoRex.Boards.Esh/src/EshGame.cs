using RennoRex.Machine.Roms;

namespace RennoRex.Boards.Esh;

/// <summary>The ROM images an Esh machine needs.  Program is the concatenated
/// 16 KB image on the board; Tiles is the three 4 KB bit planes
/// concatenated, Palette the 512 byte colour PROM.</summary>
public sealed record EshRoms(byte[] Program, byte[] Tiles, byte[] Palette);

public static class EshGame
{
    /// <summary>The set's short name.</summary>
    public const string Name = "esh";
    public const string Title = "Esh's Aurunmilla";
    public const string ZipName = "esh.zip";

    /// <summary>The program image: two 8 KB ROMs concatenated.</summary>
    public const int ProgramSize = 0x4000;
    public const int PlaneSize = 0x1000;
    public const int TileSize = 3 * PlaneSize;
    public const int PaletteSize = 0x200;

    /// <summary>Load the board's ROMs from the set's zip, from a folder holding
    /// the zip, or from a folder of loose files.</summary>
    public static EshRoms LoadRoms(string zipOrFolder)
    {
        string source = zipOrFolder;
        if (Directory.Exists(source))
        {
            // A zip inside the folder takes precedence over loose files next to it.
            string zip = Path.Combine(source, ZipName);
            if (File.Exists(zip)) source = zip;
            else return LoadLoose(source);
        }
        var result = RomLoader.Load(EshGame.Definition, source);
        result.ThrowIfFailed();
        return new EshRoms(result.GetRegion("maincpu"), result.GetRegion("tiles"), result.GetRegion("palette"));
    }

    static EshRoms LoadLoose(string folder)
    {
        var regions = new Dictionary<string, byte[]>();
        foreach (var region in Definition.Regions)
        {
            var data = new byte[region.Size];
            foreach (var file in region.Files)
            {
                string path = Path.Combine(folder, file.Name);
                // A missing file throws here. Each file must match its size and CRC exactly before
                // it is placed at its offset in the region.
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length != file.Size) throw new InvalidDataException($"{file.Name}: expected {file.Size} bytes, found {bytes.Length}");
                if (Crc32.Compute(bytes) != file.Crc) throw new InvalidDataException($"{file.Name}: checksum mismatch");
                bytes.CopyTo(data, file.Offset);
            }
            regions[region.Name] = data;
        }
        // These keys must match the region names in Definition.
        return new EshRoms(regions["maincpu"], regions["tiles"], regions["palette"]);
    }

    public static GameDefinition Definition { get; } = new(Name, new[]
    {
        new RomRegion("maincpu", ProgramSize, new[]
        {
            new RomFile("h8_is1.bin", 0x0000, 0x2000, 0x114C_912B),
            new RomFile("f8_is2.bin", 0x2000, 0x2000, 0x0E3B_6E62),
        }),
        new RomRegion("tiles", TileSize, new[]
        {
            new RomFile("k3_c.bin", 0 * PlaneSize, PlaneSize, 0xA936_EF01),
            new RomFile("l3_b.bin", 1 * PlaneSize, PlaneSize, 0x9366_DDE7),
            new RomFile("m3_a.bin", 2 * PlaneSize, PlaneSize, 0xA047_36D8),
        }),
        new RomRegion("palette", PaletteSize, new[]
        {
            new RomFile("j1_rgb.bin", 0, PaletteSize, 0x1E9F_795F),
        }),
    }, "Esh's Aurunmilla, program, tile and colour ROMs");
}
