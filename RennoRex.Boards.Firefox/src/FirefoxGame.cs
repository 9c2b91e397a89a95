using RennoRex.Machine.Roms;

namespace RennoRex.Boards.Firefox;

/// <summary>The ROM set: the main program (0xC000 bytes at 0x4000), the 32 banks of 4 KB paged
/// in at 0x3000, the sound program (0x8000 bytes at 0x8000), the alpha characters and the sprite
/// graphics: <see cref="Gfx0"/> holds the low four bits of each sprite pixel, <see cref="Gfx1"/>
/// the high two.</summary>
public sealed record FirefoxRoms(byte[] Main, byte[] Banks, byte[] Sound, byte[] Gfx0, byte[] Gfx1, byte[] Chars);

public static class FirefoxGame
{
    public const string Name = "firefox";
    public const string Title = "Firefox";
    public const string ZipName = "firefox.zip";

    public const int MainSize = 0xC000;
    public const int BanksSize = 0x2_0000;
    public const int SoundSize = 0x8000;
    public const int CharSize = 0x2000;
    /// <summary>1024 sprites of 16x16 pixels: 128 bytes each at four bits a pixel.</summary>
    public const int Gfx0Size = 0x2_0000;
    /// <summary>1024 sprites of 16x16 pixels: 64 bytes each at two bits a pixel.</summary>
    public const int Gfx1Size = 0x1_0000;

    /// <summary>Loads the ROM set from a <c>firefox.zip</c>, or from a directory holding that
    /// zip or an already-extracted copy under the same names.</summary>
    public static FirefoxRoms LoadRoms(string zipOrFolder)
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
        return Build(result.GetRegion);
    }

    private static FirefoxRoms LoadLoose(string folder)
    {
        Dictionary<string, byte[]> regions = new();
        foreach (RomRegion region in Definition.Regions)
        {
            // Bytes that no file covers stay zero.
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
        return Build(name => regions[name]);
    }

    private static FirefoxRoms Build(Func<string, byte[]> region) => new(
        region("maincpu"), region("banks"), region("sound"), region("gfx0"), region("gfx1"), region("chars"));

    /// <summary>The region and file table.</summary>
    public static GameDefinition Definition { get; } = new(
        Name,
        [
            new RomRegion("maincpu", MainSize, new RomFile[]
            {
                new("136026.209", 0x0000, 0x4000, 0x9F559F1B),
                new("136026.210", 0x4000, 0x4000, 0xD769B40D),
                new("136026.211", 0x8000, 0x4000, 0x7293AB03)
            }),
            new RomRegion("banks", BanksSize, new RomFile[]
            {
                new("136026.201", 0x0_0000, 0x4000, 0xC118547A),
                new("136026.205", 0x1_0000, 0x4000, 0xDC21677F),
                new("136026.127", 0x1_4000, 0x2000, 0xC0C765AB)
            }),
            new RomRegion("sound", SoundSize, new RomFile[]
            {
                new("136026.128", 0x0000, 0x2000, 0x5358D870),
                new("136026.214", 0x4000, 0x4000, 0x92378B78)
            }),
            new RomRegion("chars", CharSize, new RomFile[]
            {
                new("136026.125", 0, CharSize, 0x8A32F9F1)
            }),
            new RomRegion("gfx0", Gfx0Size, new RomFile[]
            {
                new("136026.124", 0x0_8000, 0x4000, 0x5EFE0F6C),
                new("136026.123", 0x0_C000, 0x4000, 0xDFFE48B3),
                new("136026.118", 0x1_0000, 0x4000, 0x0ED4DF15),
                new("136026.122", 0x1_4000, 0x4000, 0x8E2C6616),
                new("136026.117", 0x1_8000, 0x4000, 0x79129084),
                new("136026.121", 0x1_C000, 0x4000, 0x494972D4)
            }),
            new RomRegion("gfx1", Gfx1Size, new RomFile[]
            {
                new("136026.116", 0x0000, 0x4000, 0xD5282D4E),
                new("136026.120", 0x4000, 0x4000, 0xE1B95923),
                new("136026.115", 0x8000, 0x4000, 0x861ABC82),
                new("136026.119", 0xC000, 0x4000, 0x959471B1)
            })
        ],
        "Firefox, main, banked, sound, alpha and sprite ROMs");
}
