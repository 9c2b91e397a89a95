/*
 * Loads the Cobra Command ROM set from a zip through RomLoader or from loose files in a folder,
 * and returns the four regions as CobraRoms. Both paths take region sizes, file names, offsets and
 * CRC-32 values from Definition. A folder that holds cobra.zip is read through the zip path
 * instead of as loose files.
 */
using RennoRex.Core;
using RennoRex.Machine.Roms;

namespace RennoRex.Boards.Cobra;

public static class CobraGame
{
    public const string Name = "cobra";
    public const string Title = "Cobra Command";
    public const string ZipName = "cobra.zip";

    public const int MainSize = 32 * 1024;
    public const int MainSizeShort = 16 * 1024;
    public const int MainSizeLong = 48 * 1024;
    public const int SoundSize = 8 * 1024;
    /// <summary>
    /// Three 8 KiB planes per graphics set, the minimum size CobraVideo accepts.
    /// </summary>
    public const int GfxSize = 24 * 1024;

    /// <summary>Load and verify the set. zipOrFolder is either a zip archive or the folder
    /// holding the eleven files named exactly as the zip member names them.</summary>
    public static CobraRoms LoadRoms(string zipOrFolder)
    {
        string source = zipOrFolder;
        // A folder is checked for the zip first; loose files are the fallback.
        if (Directory.Exists(source))
        {
            string candidate = Path.Combine(source, ZipName);
            if (File.Exists(candidate))
                source = candidate;
            else
                return LoadLoose(source);
        }

        // Regions are read by name, so these strings must match the RomRegion names in Definition.
        var loaded = RomLoader.Load(Definition, source);
        loaded.ThrowIfFailed();
        return new CobraRoms(
            loaded.GetRegion("maincpu"),
            loaded.GetRegion("soundcpu"),
            loaded.GetRegion("gfx0"),
            loaded.GetRegion("gfx1"));
    }

    /// <summary>
    /// Reads every file listed in Definition from the folder. A missing file throws from
    /// File.ReadAllBytes, and a wrong length or CRC throws InvalidDataException before that file is
    /// copied.
    /// </summary>
    static CobraRoms LoadLoose(string folder)
    {
        var regions = new Dictionary<string, byte[]>();
        foreach (var region in Definition.Regions)
        {
            // Starts zeroed; in the shown Definition the files of each region cover it completely,
            // for example 4 × 8 KiB = 32 KiB for maincpu.
            var buffer = new byte[region.Size];
            foreach (var rom in region.Files)
            {
                var bytes = File.ReadAllBytes(Path.Combine(folder, rom.Name));
                if (bytes.Length != rom.Size)
                    throw new InvalidDataException($"{rom.Name}: expected {rom.Size} bytes, found {bytes.Length}");
                if (Crc32.Compute(bytes) != rom.Crc)
                    throw new InvalidDataException($"{rom.Name}: checksum mismatch");
                // Places each file at its offset, so Au02-2 fills 0x2000–0x3FFF of maincpu.
                bytes.CopyTo(buffer, rom.Offset);
            }
            regions[region.Name] = buffer;
        }
        return new CobraRoms(regions["maincpu"], regions["soundcpu"], regions["gfx0"], regions["gfx1"]);
    }

    /// <summary>The set: 4 program, 1 sound, 6 graphics ROMs.</summary>
    public static GameDefinition Definition { get; } = new(
        Name,
        new[]
        {
            new RomRegion("maincpu", MainSize, new[]
            {
                new RomFile("Au03-2", 0x0000, 8 * 1024, 0x8F0A8FBA),
                new RomFile("Au02-2", 0x2000, 8 * 1024, 0x7DB11ACF),
                new RomFile("Au01-2", 0x4000, 8 * 1024, 0x523DD8F6),
                new RomFile("Au00-2", 0x6000, 8 * 1024, 0x6C0F1F16),
            }),
            new RomRegion("soundcpu", SoundSize, new[]
            {
                new RomFile("Au06", 0x0000, 8 * 1024, 0xCCC94EB0),
            }),
            new RomRegion("gfx0", GfxSize, new[]
            {
                new RomFile("Au07", 0x0000, 8 * 1024, 0xD4BF12A5),
                new RomFile("Au08", 0x2000, 8 * 1024, 0x63158274),
                new RomFile("Au09", 0x4000, 8 * 1024, 0x74E93394),
            }),
            new RomRegion("gfx1", GfxSize, new[]
            {
                new RomFile("Au0a", 0x0000, 8 * 1024, 0x6AAEDCF3),
                new RomFile("Au0b", 0x2000, 8 * 1024, 0x92247877),
                new RomFile("Au0c", 0x4000, 8 * 1024, 0xD00A2762),
            }),
        },
        "Cobra Command, program, sound and graphics ROMs");
}
