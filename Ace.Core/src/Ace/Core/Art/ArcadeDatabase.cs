using System.Globalization;

namespace Ace.Core.Art;

/// <summary>
/// The Arcade Database's scraper service: the pictures it keeps for a game, looked up by its MAME short name.
/// </summary>
public static class ArcadeDatabase
{
    public const string Site = "https://adb.arcadeitalia.net";

    /// <summary>The service's picture fields, with the name a row shows and the kind of picture each one is.</summary>
    private static readonly (string Field, string Name, string? Kind)[] Fields =
    [
        ("url_image_flyer", "Flyer", "flyer"),
        ("url_image_marquee", "Marquee", "marquee"),
        ("url_image_title", "Title screen", null),
        ("url_image_ingame", "In game", null),
        ("url_image_cabinet", "Cabinet", null)
    ];

    public static string QueryUrl(string mame) =>
        $"{Site}/service_scraper.php?ajax=query_mame&game_name={Uri.EscapeDataString(mame.ToLower(CultureInfo.InvariantCulture))}";

    /// <summary>
    /// The first game of the service's answer: its title and the pictures it has; null when the answer names no
    /// game. An answer that is no JSON object throws ArgumentException.
    /// </summary>
    public static (string Title, IReadOnlyList<PagePicture> Pictures)? Parse(string json)
    {
        var root = Json.ParseObject(json);
        if (!root.TryGetValue("result", out var r) || r is not object[] results
            || results.OfType<Dictionary<string, object?>>().FirstOrDefault() is not { } game)
            return null;
        var name = game.TryGetValue("game_name", out var n) ? n as string ?? "" : "";
        var title = game.TryGetValue("title", out var t) && t is string s ? s : name;
        // A field the service leaves empty has no picture behind it.
        var pictures = Fields
            .Select(f => (f, Url: game.TryGetValue(f.Field, out var u) ? u as string : null))
            .Where(p => !string.IsNullOrEmpty(p.Url))
            .Select(p => new PagePicture(p.f.Name, p.f.Kind, p.Url!, p.Url!, name))
            .ToList();
        return (title, pictures);
    }
}
