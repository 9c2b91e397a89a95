/*
 * Describes the board's ROM set: five regions, each with its files' names, sizes, load offsets and
 * CRC32 values. It turns this set into an InterstellarRoms, either through RomLoader or, for an
 * extracted folder, by reading and checking each file itself. Both paths end in Make, which picks
 * the regions by name in the record's order.
 */
using RennoRex.Machine.Roms;

namespace RennoRex.Boards.Interstellar;

public static class InterstellarGame
{
    public const string Name = "interstellar";
    public const string Title = "Inter Stellar Laser Fantasy";
    public const string ZipName = "interstellar.zip";

    /// <summary>
    /// Five 0x2000 program ROMs fill 0x0000–0x9FFF, matching the board's ROM range below its RAM at
    /// 0xA000; the board rejects any other length.
    /// </summary>
    public const int ProgramSize = 0xA000;
    public const int ControllerSize = 0x2000;
    public const int SoundSize = 0x2000;
    public const int PlaneSize = 0x2000;
    /// <summary>
    /// Three 0x2000 tile planes stacked one after another, 0x6000 bytes in all.
    /// </summary>
    public const int TileSize = PlaneSize * 3;
    /// <summary>
    /// Three 0x100 colour PROMs: red, green and blue, in that order.
    /// </summary>
    public const int PromSize = 0x300;

    public static GameDefinition Definition { get; } = new(Name, new RomRegion[]
    {
        new RomRegion("maincpu", ProgramSize, new RomFile[]
        {
            new("ROM2.TOP", 0x0000, 0x2000, 0x5D643381, null, default, null, 1, 0, null, null),
            new("ROM3.TOP", 0x2000, 0x2000, 0xCE5A2B09, null, default, null, 1, 0, null, null),
            new("ROM4.TOP", 0x4000, 0x2000, 0x7C2CB1F1, null, default, null, 1, 0, null, null),
            new("ROM5.TOP", 0x6000, 0x2000, 0x354377F6, null, default, null, 1, 0, null, null),
            new("ROM6.TOP", 0x8000, 0x2000, 0x0319BF40, null, default, null, 1, 0, null, null),
        }, 0),
        new RomRegion("controller", ControllerSize, new RomFile[]
        {
            new("ROM11.BOT", 0x0000, 0x2000, 0x165CBC57, null, default, null, 1, 0, null, null),
        }, 0),
        new RomRegion("sound", SoundSize, new RomFile[]
        {
            new("ROM1.TOP", 0x0000, 0x2000, 0x4F34FB1D, null, default, null, 1, 0, null, null),
        }, 0),
        new RomRegion("tiles", TileSize, new RomFile[]
        {
            new("ROM7.BOT", 0x0000, 0x2000, 0x1447CE3A, null, default, null, 1, 0, null, null),
            new("ROM8.BOT", 0x2000, 0x2000, 0xE9C9E490, null, default, null, 1, 0, null, null),
            new("ROM9.BOT", 0x4000, 0x2000, 0x9D79ACB6, null, default, null, 1, 0, null, null),
        }, 0),
        new RomRegion("proms", PromSize, new RomFile[]
        {
            new("Red6b.bot", 0x000, 0x100, 0x5C52F844, null, default, null, 1, 0, null, null),
            new("Green6c.bot", 0x100, 0x100, 0x7D8C845C, null, default, null, 1, 0, null, null),
            new("Blue6d.bot", 0x200, 0x100, 0x5EBB81F9, null, default, null, 1, 0, null, null),
        }, 0),
    }, "Inter Stellar Laser Fantasy, game, controller and sound programs, picture ROMs and colour PROMs", null);

    /// <summary>Loads the game from a zip archive or an extracted folder.</summary>
    public static InterstellarRoms LoadRoms(string zipOrFolder)
    {
        // A folder holding interstellar.zip is read from that zip, and a folder without it is read
        // as loose files; any other path goes to RomLoader as given.
        var source = zipOrFolder;
        if (Directory.Exists(source))
        {
            var packed = Path.Combine(source, ZipName);
            if (File.Exists(packed))
            {
                source = packed;
            }
            else
            {
                return LoadLoose(source);
            }
        }

        var result = RomLoader.Load(Definition, source);
        // Any failure reported by RomLoader throws here, before any region is taken.
        result.ThrowIfFailed();
        return Make(r => result.GetRegion(r));
    }

    private static InterstellarRoms LoadLoose(string folder)
    {
        var regions = new Dictionary<string, byte[]>();
        foreach (var region in Definition.Regions)
        {
            // Each region starts zero-filled at its full size, and each file is copied to its own
            // offset within it.
            var buffer = new byte[region.Size];
            foreach (var file in region.Files)
            {
                // A missing file makes ReadAllBytes throw FileNotFoundException, and a wrong size
                // or CRC32 throws InvalidDataException, so no partly checked set is ever returned.
                var data = File.ReadAllBytes(Path.Combine(folder, file.Name));
                if (data.Length != file.Size)
                {
                    throw new InvalidDataException($"{file.Name}: expected {file.Size} bytes, found {data.Length}");
                }
                if (Crc32.Compute(data) != file.Crc)
                {
                    throw new InvalidDataException($"{file.Name}: checksum mismatch");
                }
                data.CopyTo(buffer, file.Offset);
            }
            regions[region.Name] = buffer;
        }
        return Make(n => regions[n]);
    }

    /// <summary>
    /// The region names must match those in Definition, or the dictionary lookup in LoadLoose
    /// throws. The order follows the record's parameters, Program through Proms.
    /// </summary>
    private static InterstellarRoms Make(Func<string, byte[]> region) => new(
        region("maincpu"), region("controller"), region("sound"),
        region("tiles"), region("proms"));
}
