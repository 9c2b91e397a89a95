/*
 * Scrapes game art from a games database website's HTML with regular expressions instead of an
 * HTML parser. SearchUrl builds a results address, and FindGame or Search reads the results HTML
 * to pick or list details-page paths. ParseArt and Pictures then read that page's img tags and
 * sort them by alt text against the Kinds table. FullSize swaps each preview file name for the
 * full-size name found in the page's gallery data. Every method is static and stateless; Kinds and
 * Described are the only shared data.
 */
using System.Text.RegularExpressions;
using Ace.Core.Catalog;

namespace Ace.Core.Art;

public static class LaunchBoxScraper
{
    public const string Site = "https://gamesdb.launchbox-app.com";
    /// <summary>
    /// Alt-text labels mapped to art kinds. This order is the order ParseArt returns, and Pictures
    /// sets a Type only when a name equals a label, ignoring case.
    /// </summary>
    private static readonly (string Label, string Kind)[] Kinds =
    [
        ("Clear Logo", "logo"),
        ("Advertisement Flyer - Front", "flyer"),
        ("Arcade - Marquee", "marquee"),
        ("Box - Front", "cover")
    ];
    /// <summary>
    /// Only one split fits, because the region allows no parentheses and the dimensions are
    /// anchored at the end. For example, "Box - Front (North America) - 1000x1000" gives name "Box
    /// - Front", region "North America" and size "1000x1000".
    /// </summary>
    private const string Described = @"^(.*?) \(([^()]*)\) - (\d+x\d+)$";

    public static string SearchUrl(string title) => $"{Site}/games/results/{Uri.EscapeDataString(title)}";

    /// <summary>
    /// Lowercases, drops straight and curly apostrophes, keeps letters and digits, and turns each
    /// run of anything else into one hyphen. A hyphen is never leading, and the trailing one is
    /// trimmed. For example, "Pac-Man's Quest!" gives "pac-mans-quest". An empty title gives "".
    /// </summary>
    public static string Slug(string title)
    {
        System.Text.StringBuilder sb = new();
        string t = title.ToLowerInvariant().Replace("'", "").Replace("’", "");
        for (int n = 0; n < t.Length; n++)
        {
            char c = t[n];
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        return sb.ToString().TrimEnd('-');
    }

    /// <summary>
    /// Only links whose path slug equals Slug(title), ignoring case, count. The first of those
    /// whose tag-stripped text contains "Arcade" returns at once. Otherwise the first match is
    /// returned, or null if there is none.
    /// </summary>
    public static string? FindGame(string resultsHtml, string title)
    {
        string slug = Slug(title);
        string? fallback = null;
        // Singleline lets link text span lines, and the lazy group stops at the first closing
        // anchor.
        foreach (Match m in Regex.Matches(resultsHtml, @"<a[^>]*href=""(/games/details/\d+-([^""]+))""[^>]*>(.*?)</a>", RegexOptions.Singleline))
        {
            if (!string.Equals(m.Groups[2].Value, slug, StringComparison.OrdinalIgnoreCase)) continue;
            if (Regex.Replace(m.Groups[3].Value, "<[^>]+>", " ").IndexOf("Arcade", StringComparison.OrdinalIgnoreCase) >= 0) return m.Groups[1].Value;
            fallback ??= m.Groups[1].Value;
        }
        return fallback;
    }

    /// <summary>
    /// Each kind keeps the first img whose decoded alt contains " - " plus its label. The result
    /// has at most four refs, in Kinds order rather than page order.
    /// </summary>
    public static IReadOnlyList<ArtRef> ParseArt(string detailsHtml, string pageUrl)
    {
        Dictionary<string, ArtRef> found = new();
        foreach (Match img in Regex.Matches(detailsHtml, @"<img\b[^>]*>"))
        {
            string src = Regex.Match(img.Value, @"src=""([^""]+)""").Groups[1].Value;
            string alt = System.Net.WebUtility.HtmlDecode(Regex.Match(img.Value, @"alt=""([^""]*)""").Groups[1].Value);
            if (src.Length == 0) continue;
            foreach ((string label, string kind) in Kinds)
            {
                if (found.ContainsKey(kind)) continue;
                if (alt.IndexOf(" - " + label, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // The lookbehind keeps the "//" after a scheme colon and collapses every other run
                // of slashes.
                found[kind] = new ArtRef(kind, FullSize(detailsHtml, Regex.Replace(src, "(?<!:)//+", "/")), pageUrl);
            }
        }
        return [.. Kinds.Where(k => found.ContainsKey(k.Kind)).Select(k => found[k.Kind])];
    }

    // The gamesdb search page lists every hit - one boxart each - with its platform.
    public static IReadOnlyList<SearchHit> Search(string resultsHtml)
    {
        List<SearchHit> hits = new();
        // Each details link starts a card that runs up to the next link, or to the end of the
        // HTML. Text before the first link is ignored.
        MatchCollection links = Regex.Matches(resultsHtml, @"<a\b[^>]*href=""(/games/details/\d+-[^""]+)""");
        for (int i = 0; i < links.Count; i++)
        {
            int start = links[i].Index;
            int end = i + 1 < links.Count ? links[i + 1].Index : resultsHtml.Length;
            string card = resultsHtml.Substring(start, end - start);
            string title = Text(Regex.Match(card, @"<h3[^>]*>(.*?)</h3>", RegexOptions.Singleline).Groups[1].Value);
            if (title.Length == 0) continue;
            string platform = Text(Regex.Match(card, @"<p[^>]*>(.*?)</p>", RegexOptions.Singleline).Groups[1].Value);
            // Only absolute http(s) sources count; otherwise the hit gets a null picture.
            string picture = Regex.Match(card, @"<img\b[^>]*src=""(https?://[^""]+)""").Groups[1].Value;
            // A page path seen earlier keeps its first card.
            if (!hits.Any(h => h.Page == links[i].Groups[1].Value))
                hits.Add(new SearchHit(title, platform, links[i].Groups[1].Value, picture.Length > 0 ? picture : null));
        }
        return hits;
    }

    // Every picture on a game page named as "Title - Kind (Region) - 1000x1000".
    public static IReadOnlyList<PagePicture> Pictures(string detailsHtml, string title)
    {
        // Alts that do not fit Described are skipped before any splitting.
        List<(string Alt, string Src)> raw = [];
        foreach (Match img in Regex.Matches(detailsHtml, @"<img\b[^>]*>"))
        {
            string src = Regex.Match(img.Value, @"src=""([^""]+)""").Groups[1].Value;
            string alt = System.Net.WebUtility.HtmlDecode(Regex.Match(img.Value, @"alt=""([^""]*)""").Groups[1].Value);
            if (src.Length == 0 || !Regex.IsMatch(alt, Described)) continue;
            raw.Add((alt, Regex.Replace(src, "(?<!:)//+", "/")));
        }
        List<PagePicture> pictures = new();
        foreach ((string alt, string src) in raw)
        {
            // Strips "title - " when present, otherwise everything through the first " - ". For
            // example, title "Galaga" and alt "Galaga - Arcade - Marquee (null) - 1000x1000" leave
            // "Arcade - Marquee (null) - 1000x1000".
            int dash = alt.StartsWith(title + " - ", StringComparison.OrdinalIgnoreCase) ? title.Length + 3 : alt.IndexOf(" - ", StringComparison.Ordinal) + 3;
            Match described = Regex.Match(alt.Substring(dash), Described);
            // If the remainder no longer fits Described, the whole alt becomes the name and the
            // note is empty.
            string name = described.Groups[1].Value.Length > 0 ? described.Groups[1].Value : alt;
            string region = described.Groups[2].Value;
            // Joins region and size with " · ". A literal "null" region is dropped, so the example
            // above gives just "1000x1000".
            string note = string.Join(" · ", new[] { region == "null" ? "" : region, described.Groups[3].Value }.Where(s => s.Length > 0));
            string url = FullSize(detailsHtml, src);
            // Previews that resolve to the same full-size file appear once, the first kept.
            if (pictures.Any(p => p.Url == url)) continue;
            string? type = Kinds.Where(k => string.Equals(k.Label, name, StringComparison.OrdinalIgnoreCase)).Select(k => k.Kind).FirstOrDefault();
            pictures.Add(new PagePicture(name, type, url, src, note));
        }
        return pictures;
    }

    // The pictures of the given type first, then the rest.
    public static IReadOnlyList<PagePicture> ChoicesFor(IReadOnlyList<PagePicture> pictures, string type) =>
        pictures.Where(p => p.Type == type).Concat(pictures.Where(p => p.Type != type)).ToList();

    /// <summary>
    /// Tags become spaces, whitespace collapses, then entities are decoded and the text trimmed.
    /// </summary>
    private static string Text(string html) =>
        System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]+>", " "), @"\s+", " ")).Trim();

    // The gallery data names the full-size file of a preview.
    private static string FullSize(string detailsHtml, string preview)
    {
        string file = preview.Substring(preview.LastIndexOf('/') + 1);
        // Finds the quoted preview name in the page data. Within up to three following
        // comma-separated fields, lazily so the nearest wins, it looks for a quoted 36-character
        // hex-and-hyphen name, optionally "r2_"-prefixed, with an extension. Fields cannot hold
        // braces or brackets, so the search stays inside one data record.
        Match m = Regex.Match(detailsHtml, "\"" + Regex.Escape(file) + "\",(?:[^,\"{}\\[\\]]*,|\"[^\"]*\",){0,3}?\"((?:r2_)?[0-9a-f]{8}-[0-9a-f-]{27}\\.\\w+)\"");
        // Keeps the preview's directory and replaces only the file name; with no match the preview
        // is returned unchanged.
        return m.Success ? preview.Substring(0, preview.Length - file.Length) + m.Groups[1].Value : preview;
    }
}

// A game the gamesdb search page offered, with the picture that came with it.
public sealed record SearchHit(string Title, string Platform, string Page, string? Picture);
// A picture described on a game page.
public sealed record PagePicture(string Name, string? Type, string Url, string Preview, string Note);
