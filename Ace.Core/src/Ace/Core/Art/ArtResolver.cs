using System.Security.Cryptography;
using System.Text;
using Ace.Core.Catalog;
using Ace.Core.Settings;

namespace Ace.Core.Art;

/// <summary>
/// Where each game's pictures live on disk: ACE's own, downloaded from the art it knows of, and the ones the player
/// chose, which win over ACE's until forgotten. Thumbnails are kept per version, since each version has its own video.
/// </summary>
/// <remarks>
/// Under <see cref="AppPaths.Art"/> each game has a folder holding ACE's <c>&lt;kind&gt;.&lt;ext&gt;</c> and a
/// <c>chosen</c> folder with the player's.
/// </remarks>
public sealed class ArtResolver(AppPaths paths)
{
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"];

    /// <summary>The folder of a game's pictures; ids such as "singe:maze" become names any file system takes.</summary>
    public string ArtFolder(string gameId) => Path.Combine(paths.Art, SafeName(gameId));

    /// <summary>The thumbnail of one version: a picture from its video.</summary>
    public string ThumbPath(string gameId, string versionKey) =>
        Path.Combine(paths.Thumbs, SafeName(gameId), Hash(versionKey) + ".png");

    /// <summary>The picture of a kind to show: the player's when chosen, else ACE's; null when neither exists.</summary>
    public string? Find(string gameId, string kind) => Chosen(gameId, kind) ?? Existing(ArtFolder(gameId), kind);

    public bool IsChosen(string gameId, string kind) => Chosen(gameId, kind) is not null;

    /// <summary>Drops the player's picture of a kind, so ACE's shows again.</summary>
    public void Forget(string gameId, string kind)
    {
        while (Chosen(gameId, kind) is { } file) File.Delete(file);
    }

    /// <summary>Keeps a picture the player chose; its kind of file is taken from the address it came from.</summary>
    public void Save(string gameId, string kind, byte[] bytes, string sourceUrl)
    {
        Forget(gameId, kind);
        var folder = Path.Combine(ArtFolder(gameId), "chosen");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, kind + Extension(sourceUrl)), bytes);
    }

    /// <summary>
    /// The pictures still to fetch, each with the file it goes to: one per kind of the game's art that ACE doesn't
    /// have yet. None when downloading isn't <paramref name="allowed"/>.
    /// </summary>
    public IReadOnlyList<(ArtRef Art, string File)> WantedDownloads(string gameId, GameMeta meta, bool allowed)
    {
        if (!allowed) return [];
        var folder = ArtFolder(gameId);
        // The first picture of each kind is the one used, as ParseArt gives one per kind.
        return meta.Art.Where(a => a.Type.Length > 0 && a.Url.Length > 0)
            .GroupBy(a => a.Type, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .Where(a => Existing(folder, a.Type) is null)
            .Select(a => (a, Path.Combine(folder, a.Type + Extension(a.Url))))
            .ToList();
    }

    private string? Chosen(string gameId, string kind) => Existing(Path.Combine(ArtFolder(gameId), "chosen"), kind);

    private static string? Existing(string folder, string kind) =>
        Extensions.Select(e => Path.Combine(folder, kind + e)).FirstOrDefault(File.Exists);

    /// <summary>The picture's file extension from its address; ".png" when the address shows none it knows.</summary>
    private static string Extension(string url)
    {
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return Extensions.Contains(ext) ? ext : ".png";
    }

    private static string SafeName(string id) =>
        string.Concat(id.Select(c => "<>:\"/\\|?*".Contains(c) || char.IsControl(c) ? '_' : c));

    /// <summary>Version keys are frame-file paths, compared ignoring case: a short hash names their file.</summary>
    private static string Hash(string key) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToLowerInvariant())))[..16];
}
