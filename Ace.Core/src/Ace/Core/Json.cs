using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Ace.Core;

/// <summary>JSON reading and writing with one set of lenient options.</summary>
public static class Json
{
    /// <summary>
    /// Populate makes Deserialize fill existing nested objects and collections rather than replace
    /// them. Serialize uses the same options, so LooseObject applies there too.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 100,
        Converters = { new LooseObject() }
    };

    /// <summary>Reads an object-typed value as plain values, and writes a bare object as {}.</summary>
    private sealed class LooseObject : JsonConverter<object>
    {
        /// <summary>
        /// Without this, an object-typed property would come back as a JsonElement instead of plain
        /// values.
        /// </summary>
        public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using JsonDocument document = JsonDocument.ParseValue(ref reader);
            return Plain(document.RootElement);
        }

        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            Type type = value.GetType();
            // A bare object has no properties. Any other runtime type is serialised as itself,
            // with these same options.
            if (type == typeof(object)) { writer.WriteStartObject(); writer.WriteEndObject(); }
            else JsonSerializer.Serialize(writer, value, type, options);
        }
    }

    /// <summary>A document as plain values: objects become Dictionary&lt;string, object?&gt;, arrays object?[],
    /// and scalars null, string, int, long, double or bool.</summary>
    public static object? Parse(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 100
            });
            return Plain(document.RootElement);
        }
        catch (JsonException ex)
        {
            // Callers handle one exception type for bad input. The JsonException is kept as the
            // inner exception.
            throw new ArgumentException(ex.Message, nameof(json), ex);
        }
    }

    /// <summary>Parses a JSON object, or throws ArgumentException for anything else.</summary>
    public static Dictionary<string, object?> ParseObject(string json) => Parse(json) is Dictionary<string, object?> dict
        ? dict
        : throw new ArgumentException("Expected a JSON object.", nameof(json));

    /// <summary>Deserialises into a typed object. Unknown properties are skipped;
    /// public get/set properties on existing nested objects are populated in place, so a class
    /// may set its own defaults in field initialisers and keep any they do not name.</summary>
    public static T? Deserialize<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException ex)
        {
            throw new ArgumentException(ex.Message, nameof(json), ex);
        }
    }

    /// <summary>Serialises using the runtime type of the value.</summary>
    public static string Serialize(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);

    /// <summary>
    /// Numbers take the narrowest fit: 5 becomes int, 5000000000 becomes long, and 1.5 becomes
    /// double. A repeated object name keeps its last value, and keys are case-sensitive.
    /// </summary>
    private static object? Plain(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().Aggregate(
            new Dictionary<string, object?>(), (d, p) => { d[p.Name] = Plain(p.Value); return d; }),
        JsonValueKind.Array => e.EnumerateArray().Select(Plain).ToArray(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt32(out int i) ? (object)i
                              : e.TryGetInt64(out long l) ? (object)l : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
}
