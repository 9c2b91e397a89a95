/*
 * Builds the four ROM regions a CobraRoms takes (main CPU, sound CPU and two graphics regions)
 * from a zip or from loose files. LoadRoms treats a folder holding bega.zip as that zip and reads
 * any other folder's files directly. Every other path goes to RomLoader with the Definition table.
 * The loose path walks the same table itself, checking each file's size and CRC-32 before copying
 * it to its offset, so both paths depend on the region names in Definition.
 */
using System.Collections.Generic;
using System.IO;
using RennoRex.Machine.Roms;

namespace RennoRex.Boards.Cobra
{
    /// <summary>
    /// Bega's Battle.
    ///
    /// ROM set description and loader. The ROMs are read from <c>bega.zip</c>,
    /// or from a folder holding either that zip or the loose files, which are
    /// checked for size and CRC.
    /// </summary>
    public static class BegaGame
    {
        public const string Name = "bega";
        public const string Title = "Bega's Battle";
        public const string ZipName = "bega.zip";

        public const int MainSize = 0xC000;   // 48 KB main CPU program
        public const int SoundSize = 0x2000;  // 8 KB sound CPU program
        /// <summary>
        /// Each graphics region is three 8 KB files at offsets 0x0000, 0x2000 and 0x4000.
        /// </summary>
        public const int GfxSize = 0x6000;    // 24 KB per graphics region

        public static CobraRoms LoadRoms(string zipOrFolder)
        {
            string path = zipOrFolder;
            // A bega.zip inside the folder takes priority; loose files are read only when it is
            // absent.
            if (Directory.Exists(path))
            {
                string zip = Path.Combine(path, ZipName);
                if (File.Exists(zip)) path = zip;
                else return LoadLoose(path);
            }
            // A path that is not a folder goes here unchanged; ThrowIfFailed raises any load error
            // before a region is read.
            RomLoadResult result = RomLoader.Load(Definition, path);
            result.ThrowIfFailed();
            return new CobraRoms(
                result.GetRegion("maincpu"),
                result.GetRegion("soundcpu"),
                result.GetRegion("gfx0"),
                result.GetRegion("gfx1"));
        }

        private static CobraRoms LoadLoose(string folder)
        {
            var map = new Dictionary<string, byte[]>();
            foreach (RomRegion region in Definition.Regions)
            {
                // Files are copied in at their offsets; for example, the six 0x2000 main files at
                // 0x0000 to 0xA000 fill exactly 0xC000 bytes.
                var buf = new byte[region.Size];
                foreach (RomFile file in region.Files)
                {
                    // A missing file makes ReadAllBytes throw, which aborts the whole load.
                    var data = File.ReadAllBytes(Path.Combine(folder, file.Name));
                    if (data.Length != file.Size)
                        throw new InvalidDataException(
                            $"{file.Name}: expected {file.Size} bytes, found {data.Length}");
                    // The size is checked first, so a wrong-length file is reported as a size
                    // error rather than as a checksum mismatch.
                    if (Crc32.Compute(data) != file.Crc)
                        throw new InvalidDataException(file.Name + ": checksum mismatch");
                    data.CopyTo(buf, file.Offset);
                }
                map[region.Name] = buf;
            }
            // A region name that is missing from Definition makes this lookup throw
            // KeyNotFoundException.
            return new CobraRoms(map["maincpu"], map["soundcpu"], map["gfx0"], map["gfx1"]);
        }

        /// <summary>
        /// ROM set description: regions, files, offsets, sizes and CRCs.
        /// </summary>
        public static GameDefinition Definition { get; } = new GameDefinition(
            Name,
            new[]
            {
                new RomRegion("maincpu", MainSize, new[]
                {
                    new RomFile("An05-3", 0x0000, 0x2000, 0xC917A283),
                    new RomFile("An04-3", 0x2000, 0x2000, 0x935B2B0A),
                    new RomFile("An03-3", 0x4000, 0x2000, 0x79438D80),
                    new RomFile("An02-3", 0x6000, 0x2000, 0x98CE4CA0),
                    new RomFile("AN01", 0x8000, 0x2000, 0x15F8921D),
                    new RomFile("An00-3", 0xA000, 0x2000, 0x124A3A36),
                }),
                new RomRegion("soundcpu", SoundSize, new[]
                {
                    new RomFile("AN06", 0x0000, 0x2000, 0xCBBCD730),
                }),
                new RomRegion("gfx0", GfxSize, new[]
                {
                    new RomFile("AN07", 0x0000, 0x2000, 0x6B8AD735),
                    new RomFile("AN08", 0x2000, 0x2000, 0xB5518391),
                    new RomFile("AN09", 0x4000, 0x2000, 0xB7375FD7),
                }),
                new RomRegion("gfx1", GfxSize, new[]
                {
                    new RomFile("AN0A", 0x0000, 0x2000, 0xE429305D),
                    new RomFile("An0b", 0x2000, 0x2000, 0x09E4B780),
                    new RomFile("AN0C", 0x4000, 0x2000, 0x0C127207),
                }),
            },
            "Bega's Battle, program, sound and graphics ROMs");
    }
}
