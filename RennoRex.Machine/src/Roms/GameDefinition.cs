using System.Text.Json;
using System.Text.Json.Serialization;

namespace RennoRex.Machine.Roms;

/// <summary>One file within a <see cref="RomRegion"/>.</summary>
public sealed record RomFile(
    string Name,
    int Offset,
    int Size,
    [property: JsonConverter(typeof(HexUInt32Converter))] uint Crc,
    string? Sha1 = null,
    RomFileFlags Flags = RomFileFlags.None,
    // Other member names this content may go by. Tried before the CRC
    // lookup, so that members with identical content land on the right file.
    IReadOnlyList<string>? AltNames = null,
    int Stride = 1,
    int SourceOffset = 0,

    // Expected member size when it differs from SourceOffset + Size.
    int? FileSize = null,
    IReadOnlyList<int>? Reloads = null)
{
    /// <summary>
    /// Falls back to the bytes the file reads, counted from SourceOffset. For example, SourceOffset
    /// 0x100 and Size 0x800 give 0x900 unless FileSize is set. Archive members are matched against
    /// this size, not against Size.
    /// </summary>
    [JsonIgnore]
    public int ExpectedFileSize => FileSize ?? SourceOffset + Size;
}

/// <summary>A region of a machine's address space; one per MAME <c>ROM_REGION</c>.</summary>
public sealed record RomRegion(
    string Name,
    int Size,
    IReadOnlyList<RomFile> Files,
    byte Fill = 0);

/// <summary>
/// One machine, with the ROM regions and files it wants.
/// </summary>
public sealed record GameDefinition(
    string Name,
    IReadOnlyList<RomRegion> Regions,
    string? Description = null,
    string? Parent = null);
