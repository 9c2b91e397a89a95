using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ace.Core.Catalog;

namespace Ace.Core.Scanning;

/// <summary>
/// One game the scan found, good or bad.
///
/// A finding still exists when <see cref="CanPlay"/> is false, so that a game that cannot be played yet can still
/// be shown along with the reason why.
/// </summary>
/// <param name="Game">null for anything not in the catalog.</param>
/// <param name="Script">null for a disc with no singe script.</param>
/// <param name="RomsPath">Where the ROM set was found, or null when it was not.</param>
/// <param name="Reason">null when the game can be played.</param>
/// <param name="ProbedLabel">The label of the probe match that identified the game, if any.</param>
public sealed record ScanFinding(
    string GameId,
    CatalogGame? Game,
    string Folder,
    string FrameFile,
    string? Script,
    string VideoPath,
    string? AudioPath,
    string? RomsPath,
    string? Reason,
    string? ProbedLabel = null)
{
    /// <summary>
    /// Every unplayable path sets Reason; a null Reason is the only signal of a playable game.
    /// </summary>
    public bool CanPlay => Reason == null;
}

/// <summary>
/// Finds the disc folders under a library root.
///
/// The shape is found, not assumed: every folder holding a <c>.txt</c> framefile that resolves to a real video is
/// a disc, and its siblings are its script and audio. A folder is keyed back to its game through the identify
/// probe or the framefile's own name rather than through its position.
///
/// Discs are found at any depth, not just one level down, because the layout a person downloads is rarely the one
/// ace is pointed at.
/// </summary>
public sealed class GameScanner
{
    public GameScanner(
        AceCatalog catalog,
        Func<string, Ace.Core.Library.ProbeMatch?>? identify = null,
        Func<string, string, bool?>? singeKnown = null)
    {
        // The defaults mean "no answer", so callers may omit either function.
        _identify = identify ?? (_ => null);
        _singeKnown = singeKnown ?? ((_, _) => null);
        // ToDictionary throws on duplicate ids, compared ignoring case, so catalog ROM game ids
        // must be unique in that sense.
        _romGames = catalog.Games
            .Where(g => !g.IsSinge)
            .ToDictionary(g => g.Id, StringComparer.OrdinalIgnoreCase);
        // Only the first Singe entry is used. With none, scripts are ignored and every folder is
        // scanned by its framefiles.
        _singe = catalog.Games.FirstOrDefault(g => g.IsSinge);
    }

    private readonly Dictionary<string, CatalogGame> _romGames;
    private readonly CatalogGame? _singe;
    private readonly Func<string, Ace.Core.Library.ProbeMatch?> _identify;
    private readonly Func<string, string, bool?> _singeKnown;
    private static readonly string[] AudioExtensions = [".ogg", ".wav", ".mp3", ".flac"];

    /// <summary>How deep below the library root a disc folder may sit before the scan stops looking.</summary>
    private const int MaxDepth = 6;

    /// <summary>
    /// Every playable or unplayable disc under <paramref name="root"/>, recursively.
    ///
    /// Bounded in two ways. A depth cap, because a library full of junk subfolders must not walk forever. And a
    /// dot-folder skip, so hidden metadata folders are never listed as games.
    /// </summary>
    public IReadOnlyList<ScanFinding> ScanTree(string root)
    {
        var found = new List<ScanFinding>();
        Walk(root, root, 0, found);
        return found;
    }

    private void Walk(string root, string folder, int depth, List<ScanFinding> findings)
    {
        // The folder is scanned before the depth check, so with the root at depth 0, folders down
        // to six levels below it are still scanned.
        findings.AddRange(ScanFolder(root, folder));
        if (depth >= MaxDepth)
        {
            return;
        }

        foreach (var child in Subfolders(folder))
        {
            Walk(root, child, depth + 1, findings);
        }
    }

    private static IEnumerable<string> Subfolders(string folder)
    {
        try
        {
            // A dot-named folder such as ".cache" is skipped along with everything beneath it.
            return Directory.GetDirectories(folder)
                .Where(d => !Path.GetFileName(d).StartsWith(".", StringComparison.Ordinal))
                .ToList();
        }
        catch (Exception e) when (FilesystemErrors(e))
        {
            // An unreadable folder contributes no children instead of aborting the whole walk.
            return [];
        }
    }

    private static bool FilesystemErrors(Exception e) =>
        e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    /// <summary>
    /// Scans one folder, where <paramref name="folder"/> may be the library root itself: a user can point ace at
    /// either the parent or the game directory.
    /// </summary>
    public IReadOnlyList<ScanFinding> ScanFolder(string root, string folder)
    {
        string[] frames;
        // The trim makes "D:\games\dl\" yield "dl" rather than an empty name.
        string folderName = Path.GetFileName(folder.TrimEnd('\\', '/'));

        // A game expressed as a Singe script is one runnable thing however many framefiles it carries alongside, so
        // a folder with a .singe script named after it yields one finding, and the script's own framefile decides
        // the video.
        try
        {
            frames = Directory.GetFiles(folder, "*.txt");
        }
        catch (Exception e) when (FilesystemErrors(e))
        {
            return [];
        }

        var script = Path.Combine(folder, folderName + ".singe");
        // Both conditions are needed: folder "foo" needs "foo.singe", and the catalog must have a
        // Singe entry.
        if (_singe != null && File.Exists(script))
        {
            var one = SingeFinding(folder, folderName, script, frames);
            // A scripted folder with no usable video yields nothing, and none of its other
            // framefiles are scanned.
            return one == null ? [] : [one];
        }

        var findings = new List<ScanFinding>();
        // The ordinal, case-insensitive sort keeps the order of findings the same regardless of
        // file system listing order.
        foreach (var frameFile in frames.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var video = VideoOf(frameFile);
            if (video == null)
            {
                // No video means this is not a disc framefile at all (music cues, decoys).
                continue;
            }

            var gameId = Path.GetFileNameWithoutExtension(frameFile);

            // A probe match that names a catalogued ROM game wins over the framefile's own name.
            var probed = _identify(frameFile);
            // A probe naming an uncatalogued game is discarded entirely, so its label is not
            // reported either.
            if (probed != null && _romGames.ContainsKey(probed.GameId))
            {
                gameId = probed.GameId;
            }
            else
            {
                probed = null;
            }

            if (!_romGames.TryGetValue(gameId, out var game))
            {
                // Unknown ids are lowercased, while catalog games keep the catalog's spelling of
                // their id.
                findings.Add(new ScanFinding(gameId.ToLowerInvariant(), null, folder, frameFile, null,
                    video, AudioBeside(video), null, "ace can't run this game yet"));
                continue;
            }

            var roms = FindRoms(root, folder, game.RomZip);
            findings.Add(new ScanFinding(
                game.Id, game, folder, frameFile, null, video, AudioBeside(video), roms,
                roms != null ? null : "Needs the " + game.Id + " ROM set",
                probed?.Label));
        }

        return findings;
    }

    /// <summary>
    /// The one finding a scripted folder yields, or null when neither the script's own framefile nor any other one
    /// that shipped names a real video.
    ///
    /// The script's root framefile is preferred because it is the folder's entry point; otherwise the first
    /// framefile with a real video is used, in the order the folder lists them.
    /// </summary>
    private ScanFinding? SingeFinding(string folder, string folderName, string script, string[] frameFiles)
    {
        var root = Path.Combine(folder, folderName + ".txt");
        var frameFile = File.Exists(root)
            ? root
            : frameFiles.FirstOrDefault(f => VideoOf(f) != null);
        var video = frameFile == null ? null : VideoOf(frameFile);
        if (video == null)
        {
            return null;
        }
        var gameId = "singe:" + folderName.ToLowerInvariant();

        // Only an explicit false marks a Singe game unplayable; null counts as playable.
        switch (_singeKnown(script, frameFile!))
        {
            case false:
                return new ScanFinding(gameId, null, folder, frameFile!, script, video,
                    AudioBeside(video), null, "ace can't run this game yet");
            default:
                // Known to run, or no answer either way: the game is offered as playable.
                break;
        }

        // RomsPath stays null here, yet Reason is null too, so a Singe game is playable without a
        // ROM set.
        return new ScanFinding(gameId, _singe, folder, frameFile!, script, video,
            AudioBeside(video), null, null);
    }

    /// <summary>The framefile's video, or null when it does not reference one that exists (decoys exist).</summary>
    private static string? VideoOf(string frameFile) => FramefileInfo.Read(frameFile)?.FindVideo(frameFile);

    /// <summary>
    /// The first audio file beside the video, with the video's name and one of the known audio extensions, or null
    /// when there is none.
    /// </summary>
    private static string? AudioBeside(string video) =>
        AudioExtensions.Select(e => Path.ChangeExtension(video, e)).FirstOrDefault(File.Exists);

    /// <summary>
    /// The folder that holds the ROM set's zip, or null when none does.
    ///
    /// Looked for in a <c>roms</c> folder beside the disc folder, then one level further up, then in the library's
    /// own <c>roms</c> folder, and last in the library root itself.
    /// </summary>
    private static string? FindRoms(string root, string discFolder, string? zip)
    {
        if (zip == null)
        {
            return null;
        }

        var parent = Path.GetDirectoryName(discFolder);
        var grandparent = parent == null ? null : Path.GetDirectoryName(parent);

        // The first candidate holding the zip wins. For a disc in L\a\b\disc the order is
        // L\a\b\roms, L\a\roms, L\roms, then L.
        return new[]
        {
            parent == null ? null : Path.Combine(parent, "roms"),   // beside the game folder
            grandparent == null ? null : Path.Combine(grandparent, "roms"),
            Path.Combine(root, "roms"),                             // library-level catch-all
            root
        }.FirstOrDefault(p => p != null && File.Exists(Path.Combine(p, zip)));
    }
}
