/*
 * Converts game definitions between JSON text and the record types, for a single definition, an
 * array of them, or every .json file in a folder. All calls share one options instance: camelCase
 * names, case-insensitive reading, comments and trailing commas allowed, nulls left out on write,
 * and enums as strings. CRC fields go through the hex converter instead.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RennoRex.Machine.Roms;

/// <summary>Writes a CRC as it is written everywhere else, 8 hex digits.</summary>
public sealed class HexUInt32Converter : JsonConverter<uint>
{
    public override uint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A bare JSON number is taken as the value itself, not as hex digits.
        if (reader.TokenType == JsonTokenType.Number) return reader.GetUInt32();
        var s = reader.GetString();
        if (s is null) throw new JsonException("CRC must be a hex string.");
        // AllowHexSpecifier rejects a 0x prefix, so it is stripped first: "0x1f" parses as "1f".
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        if (!uint.TryParse(s, System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
            throw new JsonException($"'{s}' is not a hex CRC.");
        return v;
    }

    /// <summary>
    /// The "x8" format zero-pads to eight lowercase digits, so 31 is written as "0000001f".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, uint value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("x8", System.Globalization.CultureInfo.InvariantCulture));
}

public static class GameDefinitionJson
{
    private static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create() => new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(GameDefinition definition) =>
        JsonSerializer.Serialize(definition, Options);

    public static string Serialize(IEnumerable<GameDefinition> definitions) =>
        JsonSerializer.Serialize(definitions.ToArray(), Options);

    public static GameDefinition Parse(string json) =>
        JsonSerializer.Deserialize<GameDefinition>(json, Options)
        ?? throw new JsonException("Empty game definition.");

    /// <summary>A single definition, or an array of them.</summary>
    public static IReadOnlyList<GameDefinition> ParseMany(string json)
    {
        // This parse only looks at the root kind. It uses the same comment and trailing-comma
        // leniency as Options so that it does not reject text the deserializer accepts. A root of
        // null is not an array and so reaches Parse, which throws.
        using var doc = JsonDocument.Parse(json,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        return doc.RootElement.ValueKind == JsonValueKind.Array
            ? JsonSerializer.Deserialize<GameDefinition[]>(json, Options) ?? Array.Empty<GameDefinition>()
            : new[] { Parse(json) };
    }

    public static GameDefinition Load(string path) => Parse(File.ReadAllText(path));

    public static IReadOnlyList<GameDefinition> LoadMany(string path) => ParseMany(File.ReadAllText(path));

    public static IReadOnlyList<GameDefinition> LoadFolder(string directory)
    {
        var result = new List<GameDefinition>();
        // Files are read in case-insensitive name order, so the combined list has the same order
        // on every file system. Any file that fails to parse aborts the whole load.
        foreach (var path in Directory.EnumerateFiles(directory, "*.json").Order(StringComparer.OrdinalIgnoreCase))
            result.AddRange(LoadMany(path));
        return result;
    }

    public static void Save(string path, GameDefinition definition) => File.WriteAllText(path, Serialize(definition));

    public static void Save(string path, IEnumerable<GameDefinition> definitions) => File.WriteAllText(path, Serialize(definitions));
}
