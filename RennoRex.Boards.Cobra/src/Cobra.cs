/*
 * Loads a game's ROM images from a zip archive or from a folder of loose files, and returns the
 * program, sound and two graphics regions as a CobraRoms. Both paths use one fixed definition that
 * lists each region's size and each file's name, offset, length and checksum. The enums at the end
 * are plain value lists.
 */
using RennoRex.Machine.Roms;

namespace RennoRex.Boards.Cobra;

public static class RoadBlasterGame
{
public const string Name = "roadblaster";
public const string Title = "Road Blaster";
public const string ZipName = "roadblaster.zip";
public const int MainSize = 0x4000;
public const int SoundSize = 0x2000;
public const int GfxSize = 0x6000;
/// <summary>
/// A folder that contains ZipName is loaded as that zip, and a folder without it is read as loose
/// files. Any other path goes straight to RomLoader, and ThrowIfFailed raises its failures.
/// </summary>
public static CobraRoms LoadRoms(string zipOrFolder)
{
string path = zipOrFolder;
if (Directory.Exists(path))
{
string candidate = Path.Combine(path, ZipName);
if (File.Exists(candidate)) path = candidate;
else return LoadLoose(path);
}
RomLoadResult result = RomLoader.Load(Definition, path, null);
result.ThrowIfFailed();
return new CobraRoms(
result.GetRegion("maincpu"),
result.GetRegion("soundcpu"),
result.GetRegion("gfx0"),
result.GetRegion("gfx1"));
}
private static CobraRoms LoadLoose(string folder)
{
var regions = new Dictionary<string, byte[]>();
foreach (RomRegion region in Definition.Regions)
{
byte[] payload = new byte[region.Size];
foreach (RomFile file in region.Files)
{
byte[] bytes = File.ReadAllBytes(Path.Combine(folder, file.Name));
// A file with the wrong length or CRC-32 throws here, so a region is never returned partly filled.
if (bytes.Length != file.Size) throw new InvalidDataException($"{file.Name}: expected {file.Size} bytes, found {bytes.Length}");
if (Crc32.Compute(bytes) != file.Crc) throw new InvalidDataException(file.Name + ": checksum mismatch");
// For maincpu, 01.bin fills 0x0000–0x1FFF and 00.bin fills 0x2000–0x3FFF of the 0x4000-byte
// buffer.
bytes.CopyTo(payload, file.Offset);
}
regions[region.Name] = payload;
}
return new CobraRoms(regions["maincpu"], regions["soundcpu"], regions["gfx0"], regions["gfx1"]);
}
/// <summary>
/// gfx0 and gfx1 list the same three files, so both get identical 0x6000-byte contents. The region
/// names must match the keys read in LoadRoms and LoadLoose.
/// </summary>
public static GameDefinition Definition { get; } = new("roadblaster",
[
new RomRegion("maincpu", MainSize, [
new RomFile("01.bin", 0x0000, 0x2000, 0xE4733C49),
new RomFile("00.bin", 0x2000, 0x2000, 0x084D6AE2)
], 0x00),
new RomRegion("soundcpu", SoundSize, [ new RomFile("02.bin", 0x0000, 0x2000, 0x6C20335D) ], 0x00),
new RomRegion("gfx0", GfxSize, [
new RomFile("03-06.bin", 0x0000, 0x2000, 0xD1FF5FFB),
new RomFile("04-07.bin", 0x2000, 0x2000, 0xDA2C84D9),
new RomFile("05-08.bin", 0x4000, 0x2000, 0x4608B516)
], 0x00),
new RomRegion("gfx1", GfxSize, [
new RomFile("03-06.bin", 0x0000, 0x2000, 0xD1FF5FFB),
new RomFile("04-07.bin", 0x2000, 0x2000, 0xDA2C84D9),
new RomFile("05-08.bin", 0x4000, 0x2000, 0x4608B516)
], 0x00)
], "Road Blaster, program, sound and graphics ROMs");
}
public enum CobraLayerCGate { Always, CockpitAttribute }
public enum CobraPlaneOrder { Natural, Swapped01 }
public enum CobraColourModel { Formula, Reference }
public enum CobraColourOrder { BlueGreenRed, GreenBlueRed, GreenRedBlue, BlueRedGreen, RedGreenBlue, RedBlueGreen }
public enum PaletteRule { Attribute, Zero }
public enum CobraInput { Left, Right, Up, Down, Fire1, Missile, Fire2, Tilt, Coin1, Coin2, Start1, Start2 }
