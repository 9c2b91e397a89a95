using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

using RennoRex.Video;

namespace RennoRex.App.Cli;

/// <summary>
/// Small helpers for the machine-readable output of the <c>probe</c> and 
/// <c>catalog</c> sub-commands: UTF-8 JSON with indentation; characters
/// outside Basic Latin are escaped.
/// </summary>
public static class JsonOut
{
    /// <summary>
    /// A JSON document from one callback that receives the writer.
    /// </summary>
    public static string Build(Action<Utf8JsonWriter> body)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin),
        }))
        {
            // body must write one complete top-level value. Disposing the writer at the end of
            // this block flushes its buffer into the stream; reading the stream inside the block
            // could return an empty or cut-off document.
            body(writer);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>An array of strings.</summary>
    public static void Strings(Utf8JsonWriter w, string name, IEnumerable<string> items)
    {
        // A named array is valid only while an object is open.
        w.WriteStartArray(name);
        foreach (string s in items)
        {
            w.WriteStringValue(s);
        }

        w.WriteEndArray();
    }

    /// <summary>A string that may be missing: null is written as JSON null, not as an empty string.</summary>
    public static void NullableString(Utf8JsonWriter w, string name, string? value)
    {
        if (value is null)
        {
            w.WriteNull(name);
        }
        else
        {
            w.WriteString(name, value);
        }
    }

    /// <summary>A list of findings.</summary>
    public static void Findings(Utf8JsonWriter w, string name, IEnumerable<Finding> findings)
    {
        w.WriteStartArray(name);
        foreach (Finding f in findings)
        {
            w.WriteStartObject();
            w.WriteString("code", f.Code);
            w.WriteString("severity", f.Severity);
            w.WriteString("text", f.Text);
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// The size of a video, or <c>null</c>: dimensions, frame rate, display
    /// aspect ratio, the number of pictures, and where this count comes from.
    /// </summary>
    public static void Video(
        Utf8JsonWriter w,
        string name,
        VideoHeader? h,
        int? pictures,
        string? picturesSource,
        long bytes)
    {
        // A missing header still writes the member, as null.
        if (h is null)
        {
            w.WriteNull(name);
            return;
        }

        w.WriteStartObject(name);
        w.WriteNumber("width", h.Width);
        w.WriteNumber("height", h.Height);
        w.WriteStartObject("frameRate");
        w.WriteNumber("num", h.FrameRate.Num);
        w.WriteNumber("den", h.FrameRate.Den);
        // Num and Den stay exact, while fps is rounded to three places, e.g. 30000/1001 gives
        // 29.97.
        w.WriteNumber("fps", Math.Round(h.FrameRate.ToDouble(), 3));
        w.WriteEndObject();
        w.WriteStartObject("aspect");
        w.WriteNumber("num", h.DisplayAspectRatio.Num);
        w.WriteNumber("den", h.DisplayAspectRatio.Den);
        w.WriteEndObject();
        w.WriteBoolean("progressive", h.ProgressiveSequence);
        // pictures and picturesSource are each written as null when not given, never left out.
        if (pictures is { } p)
        {
            w.WriteNumber("pictures", p);
        }
        else
        {
            w.WriteNull("pictures");
        }

        JsonOut.NullableString(w, "picturesSource", picturesSource);
        w.WriteNumber("sizeBytes", bytes);
        w.WriteEndObject();
    }
}
