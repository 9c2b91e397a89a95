using System.Diagnostics;
using System.Globalization;
using Ace.Core.Emulator;
using Ace.Core.Play;

namespace Ace.Core.Catalog;

/// <summary>
/// Reads the game catalog from <c>ace catalog --json</c>, field by field, so a renamed or missing field in ace's
/// document leaves that value empty instead of failing the whole list.
/// </summary>
public static class CatalogLoader
{
    /// <summary>
    /// Runs ace for its catalog, or reads the copy kept in <paramref name="cacheDir"/> for this very ace.exe.
    /// Throws InvalidOperationException when ace fails, ArgumentException when its answer is no JSON object.
    /// </summary>
    public static async Task<AceCatalog> LoadAsync(EmulatorLocation ace, string cacheDir)
    {
        // The copy is named by ace.exe's size and time, so another ace.exe is asked for its own catalog.
        var exe = new FileInfo(ace.AceExe);
        var cache = Path.Combine(cacheDir, exe.Exists ? $"catalog-{exe.Length:x}-{exe.LastWriteTimeUtc.Ticks:x}.json" : "catalog.json");
        if (exe.Exists && File.Exists(cache))
        {
            try { return Parse(await File.ReadAllTextAsync(cache)); }
            catch (ArgumentException) { /* a damaged copy is asked for again */ }
        }

        var startInfo = new ProcessStartInfo(ace.AceExe, ArgvQuote.Join(["catalog", "--json"]))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = ace.Folder
        };
        using var process = Process.Start(startInfo)!;
        // Read both at once, so a flood on one cannot fill its pipe.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = await process.StandardOutput.ReadToEndAsync();
        var errText = await stderr;
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"ace catalog exited with code {process.ExitCode}: {errText.Trim()}");

        var catalog = Parse(stdout);
        try
        {
            Directory.CreateDirectory(cacheDir);
            await File.WriteAllTextAsync(cache, stdout);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A copy that cannot be kept is asked for again next time.
        }
        return catalog;
    }

    /// <summary>Maps the catalog document onto the launcher's records.</summary>
    public static AceCatalog Parse(string json)
    {
        var root = Json.ParseObject(json);
        var bindings = Obj(root, "bindings");
        return new AceCatalog(
            (int)(Num(root, "schemaVersion") ?? 0),
            Str(Obj(root, "program"), "version") ?? "",
            Objects(root, "games").Select(Game).ToList())
        {
            KeyNames = Strings(bindings, "keyNames"),
            PadControls = Strings(bindings, "padControls")
        };
    }

    private static CatalogGame Game(Dictionary<string, object?> g)
    {
        var title = Str(g, "title") ?? "";
        return new CatalogGame(
            Str(g, "id") ?? "",
            title,
            Str(g, "mode") ?? "",
            Strings(g, "fixedArgs"),
            Strings(g, "requiredOptions"),
            // A game without a ROM set writes romSet as null.
            Str(Obj(g, "romSet"), "zip"),
            Objects(g, "controls").Select(c => new CatalogControl(
                Str(c, "action") ?? "", Str(c, "keyboard") ?? "", Str(c, "gamepad") ?? "")).ToList(),
            Objects(g, "optionGroups").Select(Group).ToList(),
            Meta(Obj(g, "launcher"), title),
            Objects(g, "actions").Select(a => new CatalogAction(
                Str(a, "id") ?? "", Str(a, "label") ?? "", Str(a, "description"), Str(a, "kind"),
                Strings(a, "defaultKeys"), Strings(a, "defaultPads"))).ToList());
    }

    private static CatalogGroup Group(Dictionary<string, object?> group)
    {
        var id = Str(group, "id") ?? "";
        return new CatalogGroup(id, Str(group, "label") ?? id,
            Objects(group, "options").Select(o => Option(o, id)).ToList());
    }

    private static CatalogOption Option(Dictionary<string, object?> o, string groupId)
    {
        // Choices come as {value, label, default}; the default is the option's own "default".
        var choices = o.ContainsKey("choices")
            ? Objects(o, "choices").Where(c => Str(c, "value") is not null)
                .GroupBy(c => Str(c, "value")!).ToDictionary(c => c.Key, c => Str(c.First(), "label") ?? c.Key)
            : null;
        return new CatalogOption(
            Str(o, "name") ?? "",
            Str(o, "type") ?? "",
            Str(o, "label") ?? Str(o, "name") ?? "",
            Str(o, "help") ?? "",
            Str(o, "details") ?? "",
            // An option says when it is hidden; one that says nothing is shown.
            Bool(o, "visible") ?? true,
            Bool(o, "tool") ?? false,
            Bool(o, "required") ?? false,
            o.GetValueOrDefault("default"),
            Str(o, "defaultNote"),
            Num(o, "min"),
            Num(o, "max"),
            Bool(o, "minExclusive") ?? false,
            o.ContainsKey("allowed") ? Strings(o, "allowed") : null,
            Str(o, "pattern"),
            Str(o, "valueName"),
            Str(o, "unit"),
            groupId)
        {
            Choices = choices
        };
    }

    /// <summary>
    /// The launcher block gives the preview in pictures: each disc variant's own range at its own rate. The clip
    /// window is in seconds of the video file, so the first variant's pictures are turned into seconds at its rate.
    /// </summary>
    private static GameMeta? Meta(Dictionary<string, object?>? l, string title)
    {
        if (l is null) return null;
        var variant = Objects(Obj(l, "preview"), "variants").FirstOrDefault(v => Num(v, "fps") > 0);
        double? Seconds(double? pictures) => variant is null || pictures is null ? null : pictures / Num(variant, "fps");
        var start = Seconds(Num(variant, "startPicture"));
        return new GameMeta(
            Str(l, "launchBoxTitle") ?? title,
            (int?)Num(l, "year"),
            Str(l, "studio"),
            Strings(l, "categories"),
            Array.Empty<ArtRef>(),
            start,
            start + Seconds(Num(variant, "lengthPictures")),
            Seconds(Num(variant, "thumbnailPicture")))
        {
            Notes = Strings(l, "notes")
        };
    }

    private static Dictionary<string, object?>? Obj(Dictionary<string, object?>? d, string key)
        => d != null && d.TryGetValue(key, out var v) ? v as Dictionary<string, object?> : null;

    private static IEnumerable<Dictionary<string, object?>> Objects(Dictionary<string, object?>? d, string key)
        => d != null && d.TryGetValue(key, out var v) && v is object[] items
            ? items.OfType<Dictionary<string, object?>>() : [];

    private static string? Str(Dictionary<string, object?>? d, string key)
        => d != null && d.TryGetValue(key, out var v) ? v as string : null;

    private static bool? Bool(Dictionary<string, object?>? d, string key)
        => d != null && d.TryGetValue(key, out var v) ? v as bool? : null;

    /// <summary>Numbers arrive as int, long or double; anything else reads as missing.</summary>
    private static double? Num(Dictionary<string, object?>? d, string key)
        => d != null && d.TryGetValue(key, out var v) && v is int or long or double
            ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : null;

    /// <summary>A string array; missing or null reads as empty, and non-strings are skipped.</summary>
    private static IReadOnlyList<string> Strings(Dictionary<string, object?>? d, string key)
        => d != null && d.TryGetValue(key, out var v) && v is object[] items ? items.OfType<string>().ToList() : [];
}
