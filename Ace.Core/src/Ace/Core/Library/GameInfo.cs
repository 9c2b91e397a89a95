/*
 * Reads a JSON games file into per-game entries and an ordered list of version-label rules, then
 * answers lookups from both. For builds a game's metadata field by field, and the file's value
 * wins over the catalog's wherever the file has one. SameGame, MameName and VersionLabel read the
 * same stored state. The collections are filled only in Load, so an instance created any other way
 * answers every lookup with defaults.
 */
using PFile = System.IO.File;

namespace Ace.Core.Library;
using Ace.Core.Catalog;

/// <summary>Names, versions, and cover art per game, from a games file.</summary>
public sealed class GameInfo
{
    // Frame rates within this much of the table's value are the same mode.
    private const double FpsTolerance = 0.05;
    private readonly Dictionary<string, Dictionary<string, object?>> _games = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Dictionary<string, object?>> _labels = new();

    public static GameInfo Load(string path)
    {
        var info = new GameInfo();
        try
        {
            var root = Json.ParseObject(PFile.ReadAllText(path));
            if (root.TryGetValue("games", out var g) && g is Dictionary<string, object?> games)
            {
                // Ids that differ only in case share one slot, so the later entry replaces the
                // earlier one. Values that are not objects are skipped.
                foreach (var kvp in games)
                    if (kvp.Value is Dictionary<string, object?> entry) info._games[kvp.Key] = entry;
            }
            // File order is kept because VersionLabel returns the first rule that matches.
            if (root.TryGetValue("versionLabels", out var vl) && vl is object[] labels)
                info._labels.AddRange(labels.OfType<Dictionary<string, object?>>());
        }
        // A file that cannot be read is the same as one with nothing in it.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidCastException) { }
        return info;
    }

    public GameMeta For(string gameId, CatalogGame? game)
    {
        _games.TryGetValue(gameId, out var mine);
        var cat = game?.Meta;
        // A Singe id such as "singe:foo" falls back to the title "foo". The catalog's game title
        // is used as a fallback only for non-Singe games.
        var cleanId = gameId.StartsWith("singe:", StringComparison.Ordinal) ? gameId[6..] : gameId;
        var title = Str(mine, "title") ?? cat?.Title ?? (game is not null && !game.IsSinge ? game.Title : cleanId);
        // An art item that lacks a type or url still appears, with an empty string in that field.
        var art = mine is not null && mine.TryGetValue("art", out var a) && a is object[] arr
            ? arr.OfType<Dictionary<string, object?>>().Select(x => new ArtRef(
                Str(x, "type") ?? "", Str(x, "url") ?? "", Str(x, "source"))).ToList()
            : cat?.Art ?? Array.Empty<ArtRef>();
        // For categories, an empty array in the file falls back to the catalog. For art and notes,
        // an empty array in the file replaces the catalog's values.
        var categories = mine is not null && mine.TryGetValue("categories", out var ck) && ck is object[] arrK && arrK.Length > 0
            ? arrK.OfType<string>().ToList()
            : cat?.Categories ?? Array.Empty<string>();
        // The cast truncates a fractional year, so 1983.7 becomes 1983.
        return new GameMeta(
            title,
            (int?)Num(mine, "year") ?? cat?.Year,
            Str(mine, "studio") ?? cat?.Studio,
            categories,
            art,
            Num(mine, "clipStart") ?? cat?.ClipStart,
            Num(mine, "clipEnd") ?? cat?.ClipEnd,
            Num(mine, "thumbSeconds") ?? cat?.ThumbSeconds)
        {
            Clips = ReadClips(mine),
            Notes = mine is not null && mine.TryGetValue("notes", out var n) && n is object[] notes
                ? notes.OfType<string>().ToList() : cat?.Notes ?? Array.Empty<string>()
        };
    }

    // Clip parts, each a two-element start/end pair of nonnegative seconds. Bad entries are dropped.
    private static IReadOnlyList<ClipPart> ReadClips(Dictionary<string, object?>? mine)
    {
        // Clips come only from the file and have no catalog fallback.
        if (mine is null || !mine.TryGetValue("clips", out var v) || v is not object[] arr)
            return Array.Empty<ClipPart>();
        var list = new List<ClipPart>();
        foreach (var item in arr)
        {
            if (item is not object[] pair || pair.Length != 2 || pair[0] is null || pair[1] is null) continue;
            try
            {
                var s = Convert.ToDouble(pair[0], System.Globalization.CultureInfo.InvariantCulture);
                var e = Convert.ToDouble(pair[1], System.Globalization.CultureInfo.InvariantCulture);
                // For example, [3, 10] is kept, while [5, 5] and [-1, 4] are dropped.
                if (s >= 0 && e > s) list.Add(new ClipPart(s, e));
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException) { }
        }
        return list;
    }

    /// <summary>
    /// Returns the id itself when there is no entry or no string "versionOf".
    /// </summary>
    public string SameGame(string gameId) => Str(_games.GetValueOrDefault(gameId), "versionOf") ?? gameId;

    public string? MameName(string gameId) => Str(_games.GetValueOrDefault(gameId), "mame");

    /// <summary>
    /// A rule with no width, height or fps matches any value for that field. For example, 29.97
    /// matches a rule fps of 30 because the difference is 0.03. A rule with no game string never
    /// matches.
    /// </summary>
    public string? VersionLabel(string gameId, int width, int height, double fps)
    {
        foreach (var l in _labels)
        {
            if (!string.Equals(Str(l, "game"), gameId, StringComparison.OrdinalIgnoreCase)) continue;
            if (Num(l, "width") is { } w && w != width) continue;
            if (Num(l, "height") is { } h && h != height) continue;
            if (Num(l, "fps") is { } f && Math.Abs(f - fps) > FpsTolerance) continue;
            return Str(l, "label");
        }
        return null;
    }

    private static string? Str(Dictionary<string, object?>? d, string key)
        => d != null && d.TryGetValue(key, out var v) ? v as string : null;

    /// <summary>
    /// Accepts numbers or numeric strings read with the invariant culture, so "29.97" gives 29.97.
    /// A value that cannot be converted gives null.
    /// </summary>
    private static double? Num(Dictionary<string, object?>? d, string key)
    {
        if (d == null || !d.TryGetValue(key, out var v) || v == null) return null;
        try { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException) { return null; }
    }
}
