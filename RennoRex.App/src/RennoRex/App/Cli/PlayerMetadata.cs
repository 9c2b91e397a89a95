using System.Linq;

namespace RennoRex.App.Cli;

/// <summary>Launch-instructions block of one game's manifest-<c>player</c> object (docs/INTEGRATION.md section 8 / section 11).</summary>
public sealed record PlayersInfo(int Min, int Max, string Mode);

/// <summary>One preview variant: the picture range one disc fingerprint resolves to (<c>Fps</c> is its constant picture rate).</summary>
public sealed record PreviewVariant(string VariantId, double Fps, int StartPicture, int LengthPictures, int ThumbnailPicture);

/// <summary>
/// Preview window of one game, in picture numbers plus a per-variant resolution
/// (docs/INTEGRATION.md section 11) - the part of a game's manifest-<c>player</c> object that differs between machines:
/// each listed disc variant maps those picture numbers to its own file range.
/// </summary>
public sealed record PreviewInfo(int StartDiscFrame, int LengthDiscFrames, int ThumbnailDiscFrame, string Basis, System.Collections.Generic.IReadOnlyList<PreviewVariant> Variants)
{
    /// <summary>
    /// Always true: the disc picture numbers are resolved through each variant's own map, so the start, length and
    /// thumbnail of a variant may be slightly shifted from the intended disc range.
    /// </summary>
    public bool Approximate => true;

    /// <summary>Always true: the per-variant ranges are to be checked against the machine's own disc.</summary>
    public bool Verify => true;
}

/// <summary>
/// One game's manifest-<c>player</c> object contents for a launcher front-end (docs/INTEGRATION.md section 11):
/// the <c>year</c> (the game's debut year), <c>studio</c>, <c>categories</c>, the LaunchBox database's
/// <c>Title</c> wording, launch instructions, preview window and free-form notes.
/// </summary>
public sealed record LauncherInfo(int Year, string Studio, System.Collections.Generic.IReadOnlyList<string> Categories, string LaunchBoxTitle, PlayersInfo Players, PreviewInfo Preview, System.Collections.Generic.IReadOnlyList<string> Notes)
{
    /// <summary>Always true: the launch configuration is to be checked against the machine.</summary>
    public bool Verify => true;
}

/// <summary>
/// Per-game facts of the data manifest-<c>player</c> object (docs/INTEGRATION.md section 11): reference facts from
/// the game's history and the preview window resolved for each fingerprinted build of its disc.
/// </summary>
public static class GameMetadata
{
    /// <summary>Why Singe's manifest <c>player</c> is absent.</summary>
    public const string SingeNote = "Singe has no per-game metadata: every Singe script folder is its own game for a launcher (id = the folder name as a slug, title from the launcher's own game.json); see docs/INTEGRATION.md section 12.";

    private static readonly string[] LaserdiscCategories = { "Laserdisc", "Arcade" };

    /// <summary>The picture rate of the game's discs: 24000/1001 pictures a second for lair and ace,
    /// 30000/1001 pictures a second for every other title.</summary>
    private static double DiscFps(string game)
        => game == "lair" || game == "ace" ? 24000.0 / 1001 : 30000.0 / 1001;

    /// <summary>
    /// Per-machine preview resolution: the length and the thumbnail (<paramref name="thumbnailSecond"/> after the
    /// start) are computed at the disc's picture rate, then one <see cref="PreviewVariant"/> is listed per
    /// fingerprinted build of the game, through that build's own variant map. A build whose map cannot be proven
    /// (<c>Warning</c>) is left out.
    /// </summary>
    private static PreviewInfo Preview(string game, int startDiscFrame, double lengthSeconds, double thumbnailSecond, string basis)
    {
        // Seconds are converted at the disc's own picture rate, not at a variant's file rate;
        // f.Fps below is only reported.
        double fps = DiscFps(game);
        // The length is rounded to whole pictures, with Math.Round's default round-half-to-even.
        // For example, lair's 14 s at 24000/1001 is 335.66, giving 336 pictures, and cliff's 15 s
        // at 30000/1001 is 449.55, giving 450.
        int length = (int)System.Math.Round(lengthSeconds * fps);
        // The thumbnail is a disc picture number offset from the start, not from picture 0. For
        // example, lair's 1887 plus 4 s (95.9, rounded to 96) gives 1983.
        int thumbnail = startDiscFrame + (int)System.Math.Round(thumbnailSecond * fps);
        // This list may end up empty if the game has no fingerprint or every map carries a
        // warning; the result is still returned with the disc numbers.
        var variants = new System.Collections.Generic.List<PreviewVariant>();
        // Variants are listed in the order of DiscRecognizer.Known, one for each fingerprint of
        // this game.
        foreach (var f in DiscRecognizer.Known.Where(k => k.GameId == game))
        {
            // The variant id is passed so the map is chosen for this exact build rather than the
            // game's default.
            var check = VariantCheck.MapFor(game, f.Info, variantId: f.VariantId);
            // A build with an unproven map gets no entry at all rather than a guessed range.
            if (check.Warning != null) continue;
            // A start that maps before the file's first picture is clamped to 0.
            int start = System.Math.Max(0, check.Map.ToFile(startDiscFrame));
            // The end is mapped on its own rather than taken as start plus length, so the file
            // length follows any gaps or repeats in this build's map. It is not clamped.
            int end = check.Map.ToFile(startDiscFrame + length);
            // The length is kept at least 1 picture even when the end maps at or before the start.
            // The rate is rounded to 3 decimals for the manifest. The thumbnail is clamped like
            // the start.
            variants.Add(new PreviewVariant(
                f.VariantId,
                System.Math.Round(f.Fps, 3),
                start,
                System.Math.Max(1, end - start),
                System.Math.Max(0, check.Map.ToFile(thumbnail))));
        }
        // Start, length and thumbnail stay in disc picture numbering, so the intended range
        // survives even when no variant resolves it.
        return new PreviewInfo(startDiscFrame, length, thumbnail, basis, variants);
    }

    /// <summary>Facts for one game slug (docs/INTEGRATION.md section 8); singe has no manifest <c>player</c> (see
    /// <see cref="SingeNote"/>).</summary>
    public static LauncherInfo? For(string gameId) => gameId switch
    {
        "lair" => new(
            1983,
            "Advanced Microcomputer Systems / Cinematronics",
            new[] { "Laserdisc", "Interactive movie", "Arcade" },
            "Dragon's Lair",
            new(1, 2, "alternating"),
            Preview("lair", 1887, 14, 4, "the first interactive scene after the title, by the step timing table (disc frame 1887 in the ROM's numbering)"),
            new[] { "Dragon's Lair II: Time Warp is a different game and disc; ace does not play it." }),
        "ace" => new(
            1983,
            "Advanced Microcomputer Systems / Cinematronics",
            new[] { "Laserdisc", "Interactive movie", "Arcade" },
            "Space Ace",
            new(1, 2, "alternating"),
            Preview("ace", 2678, 12, 5, "a 12.6 s footage clip without moves near the start of the disc (step timing table, disc frame 2678)"),
            new[] { "Some databases date Space Ace 1984; the arcade board dates are inconsistent across sources." }),
        "cliff" => new(
            1983,
            "Stern Electronics",
            new[] { "Laserdisc", "Interactive movie", "Arcade" },
            "Cliff Hanger",
            new(1, 2, "alternating"),
            Preview("cliff", 9, 15, 8, "the start of the disc (the attract loop's own search target), the opening titles and first shots"),
            new[] { "The disc footage is taken from the Lupin III animated films." }),
        "cobra" => new(
            1984,
            "Data East",
            new[] { "Laserdisc", "Shooter", "Arcade" },
            "Cobra Command",
            new(1, 2, "alternating"),
            Preview("cobra", 300, 15, 7, "footage a few seconds into the disc (the attract video); the exact scene is a guess"),
            new[] { "A helicopter shoot-em-up with overlaid sprites: the picture on the disc has no cockpit." }),
        "firefox" => new(
            1983,
            "Atari",
            new[] { "Laserdisc", "Shooter", "Flight", "Arcade" },
            "Firefox",
            new(1, 2, "alternating"),
            Preview("firefox", 1815, 15, 6, "the attract mode's briefing shots and cloud flight (pictures 1814 and later carry the loud disc audio)"),
            new[] { "Needs the all-intra video file: the game searches many times a second." }),
        "sdq" => new(
            1984,
            "Universal",
            new[] { "Laserdisc", "Interactive movie", "Arcade" },
            "Super Don Quix-ote",
            new(1, 2, "alternating"),
            Preview("sdq", 3605, 15, 8, "the start of the disc (the attract loop's own search target)"),
            new[] { "At least two ROM sets exist: the one the owner has shows the longer scenes." }),
        "roadblaster" => new(
            1985,
            "Data East",
            new[] { "Laserdisc", "Driving", "Arcade" },
            "Road Blaster",
            new(1, 2, "alternating"),
            Preview("roadblaster", 301, 15, 7, "footage a few seconds into the disc (the attract video)"),
            new[] { "Sold as a conversion kit for the Bega's Battle cabinet; the board is the one of Cobra Command." }),
        "badlands" => new(
            1984,
            "Centuri",
            new[] { "Laserdisc", "Shooter", "Western", "Arcade" },
            "Badlands",
            new(1, 2, "alternating"),
            Preview("badlands", 151, 15, 6, "the start of the disc (the attract loop's own search target)"),
            new[] { "A western with one shoot button: the shot has to come at the right moment." }),
        "bega" => new(
            1983,
            "Data East",
            new[] { "Laserdisc", "Action", "Arcade" },
            "Bega's Battle",
            new(1, 2, "alternating"),
            Preview("bega", 301, 15, 7, "footage a few seconds into the disc (the attract video); the exact scene is a guess"),
            new[] { "Runs on the board of Cobra Command and Road Blaster; first test version." }),
        "esh" => new(
            1983,
            "Funai/Gakken",
            new[] { "Laserdisc", "Action", "Arcade" },
            "Esh's Aurunmilla",
            new(1, 2, "alternating"),
            Preview("esh", 451, 15, 6, "the start of the attract clip (the program's own first search target)"),
            new[] { "Sister game of Inter Stellar Laser Fantasy; first test version." }),
        "interstellar" => new(
            1983,
            "Funai/ESP",
            new[] { "Laserdisc", "Action", "Arcade" },
            "Inter Stellar Laser Fantasy",
            new(1, 2, "alternating"),
            Preview("interstellar", 1795, 15, 6, "the first attract scene (the program's own first search target)"),
            new[] { "Sister game of Esh's Aurunmilla; first test version, no board sound yet." }),
        "mach3" => new(
            1983,
            "Mylstar",
            new[] { "Laserdisc", "Shooter", "Arcade" },
            "M.A.C.H. 3",
            new(1, 2, "alternating"),
            Preview("mach3", 1, 15, 6, "the first picture of the disc"),
            new[]
            {
                "There is no start button: put in the coins (2 coins a credit by default), then hold the stick left for the fighter game or right for the bomber game for about three seconds.",
                "First test version; the sound board is emulated, its speech chip only roughly.",
            }),
        _ => null,
    };
}
