/*
 * Loads the M.A.C.H. 3 ROM set as one byte array per region and wraps them in a Mach3Roms record.
 * LoadRoms takes a zip, or a folder: a folder holding mach3.zip is loaded as that zip, otherwise
 * its loose files are read directly. Both paths are driven by the same Definition, which lists
 * each region's size and the files that fill it, with their offsets, sizes and CRCs. Both paths
 * end in Make, which picks out the six regions by name. Zip loading goes through RomLoader, while
 * the loose path checks each file's size and CRC itself.
 */
using System.IO;
using RennoRex.Machine.Roms;
using RennoRex.Machine.Scheduling;

namespace RennoRex.Boards.Mach3;

/// <summary>
/// The ROM images of a M.A.C.H. 3 set, one array per region.
/// </summary>
public sealed record Mach3Roms(
    byte[] Program,     // 40 KB, at 0x6000
    byte[] Background,  // 8 KB
    byte[] Foreground,  // 32 KB
    byte[] SoundA,      // 4 KB
    byte[] SoundB,      // 4 KB
    byte[] Target);     // the disc's target data

/// <summary>ROM loading for M.A.C.H. 3.</summary>
public static class Mach3Game
{
    public const string Name = "mach3";
    public const string Title = "M.A.C.H. 3";
    public const string ZipName = "mach3.zip";

    /// <summary>The program sits at 0x6000.</summary>
    public const int ProgramBase = 0x6000;
    /// <summary>
    /// 40960 is 0xA000, so a program based at 0x6000 fills the board's address space up to 0xFFFF;
    /// Mach3Board rejects a program array of any other length.
    /// </summary>
    public const int ProgramSize = 40960;
    public const int BackgroundSize = 8192;
    /// <summary>Size of one foreground ROM.</summary>
    public const int ForegroundPlane = 8192;
    /// <summary>
    /// Four 8 KB planes give 4 × 8192 = 32768 bytes, one plane per foreground file in Definition.
    /// </summary>
    public const int ForegroundSize = ForegroundPlane * 4;
    public const int SoundSize = 4096;
    /// <summary>
    /// The disc's target data, a whole number of 1024-byte blocks.
    /// </summary>
    public const int TargetSize = 971776;
    /// <summary>
    /// 971776 / 1024 = 949 blocks.
    /// </summary>
    public const int TargetBlock = 1024;

    /// <summary>A zip, or a folder holding the zip or the loose ROM files.</summary>
    public static Mach3Roms LoadRoms(string zipOrFolder)
    {
        string path = zipOrFolder;
        if (Directory.Exists(path))
        {
            string inner = Path.Combine(path, ZipName);
            // A folder without the zip falls through to loose files, and a missing file then makes
            // File.ReadAllBytes throw.
            if (File.Exists(inner)) path = inner;
            else return LoadLoose(path);
        }
        RomLoadResult result = RomLoader.Load(Definition, path);
        result.ThrowIfFailed();
        return Make(result.GetRegion);
    }

    private static Mach3Roms LoadLoose(string folder)
    {
        Dictionary<string, byte[]> regions = new();
        foreach (RomRegion region in Definition.Regions)
        {
            // The buffer starts zeroed, so any bytes of a region that no file covers read as zero.
            var data = new byte[region.Size];
            foreach (RomFile file in region.Files)
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(folder, file.Name));
                if (bytes.Length != file.Size)
                    throw new InvalidDataException($"{file.Name}: expected {file.Size} bytes, found {bytes.Length}");
                // The size check runs first, so a short or long file is reported as a size error
                // rather than as a checksum mismatch.
                if (Crc32.Compute(bytes) != file.Crc)
                    throw new InvalidDataException($"{file.Name}: checksum mismatch");
                // Each file is copied to its offset within the region. For example, M3ROM1.BIN
                // lands at 0x6000 in maincpu, which the board sees at 0x6000 + 0x6000 = 0xC000.
                bytes.CopyTo(data, file.Offset);
            }
            regions[region.Name] = data;
        }
        return Make(name => regions[name]);
    }

    /// <summary>
    /// Taking a lookup function lets the zip result and the loose dictionary share one mapping from
    /// region names to record fields.
    /// </summary>
    private static Mach3Roms Make(Func<string, byte[]> region) => new(
        Program: region("maincpu"),
        Background: region("bg"),
        Foreground: region("fg"),
        SoundA: region("sounda"),
        SoundB: region("soundb"),
        Target: region("target"));

    /// <summary>
    /// Within each region the file offsets are contiguous. For example, maincpu's five 0x2000 files
    /// cover 0x0000 through 0x9FFF, exactly ProgramSize.
    /// </summary>
    public static GameDefinition Definition { get; } = new(
        Name: Name, Description: Title + ": 8088 program, background and foreground graphics, two sound programs and the disc's target data",
        Regions: new[]
        {
            new RomRegion("maincpu", ProgramSize, new[]
            {
                new RomFile("M3ROM4.BIN", 0x0000, 0x2000, 0x8bfd_5a44),
                new RomFile("M3ROM3.BIN", 0x2000, 0x2000, 0xb1b0_45af),
                new RomFile("M3ROM2.BIN", 0x4000, 0x2000, 0xfbdf_b03d),
                new RomFile("M3ROM1.BIN", 0x6000, 0x2000, 0x3b0b_a80b),
                new RomFile("M3ROM0.BIN", 0x8000, 0x2000, 0x70c1_2bf4),
            }),
            new RomRegion("bg", BackgroundSize, new[]
            {
                new RomFile("MACH3BG0.BIN", 0x0000, 0x1000, 0xea2f_5257),
                new RomFile("MACH3BG1.BIN", 0x1000, 0x1000, 0xf543_e4ce),
            }),
            new RomRegion("fg", ForegroundSize, new[]
            {
                new RomFile("MACH3FG0.BIN", 0x0000, 0x2000, 0x0bae_12a5),
                new RomFile("MACH3FG1.BIN", 0x2000, 0x2000, 0x9b88_767b),
                new RomFile("MACH3FG2.BIN", 0x4000, 0x2000, 0x2a59_e99e),
                new RomFile("MACH3FG3.BIN", 0x6000, 0x2000, 0x4721_28b4),
            }),
            new RomRegion("sounda", SoundSize, new[]
            {
                new RomFile("M3DROM1.BIN", 0x0000, 0x1000, 0xa6e2_9212),
            }),
            new RomRegion("soundb", SoundSize, new[]
            {
                new RomFile("M3YROM1.BIN", 0x0000, 0x1000, 0xeddf_8872),
            }),
            new RomRegion("target", TargetSize, new[]
            {
                new RomFile("m3target.bin", 0x0000, TargetSize, 0xa2a9_f8e5),
            }),
        });
}
