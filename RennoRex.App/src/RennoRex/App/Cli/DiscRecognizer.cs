using System.Text.RegularExpressions;
using RennoRex.Video;

namespace RennoRex.App.Cli;

/// <summary>
/// What we can work out about a disc from a movie and its frame files. The shape, rate and
/// picture count are the fingerprint; file and folder names only add evidence.
/// </summary>
public static class DiscRecognizer
{
    /// <summary>
    /// The 0.02 fps rate tolerance separates 23.976 from 24 (a 0.024 difference), so a 23.976 file
    /// never matches the 24/1 HD fingerprint.
    /// </summary>
    private static readonly Rational Ntsc24 = new(24000, 1001);
    private static readonly Rational Ntsc30 = new(30000, 1001);

    /// <summary>
    /// The known disc movies, one entry per encode: shape, rate and picture count.
    /// </summary>
    public static readonly IReadOnlyList<DiscFingerprint> Known = new[]
    {
        new DiscFingerprint("lair", "hd43", "Dragon's Lair HD 4:3", 1024, 768, new Rational(24, 1), 44153, "the HD 4:3 conform of the original disc", -1, false),
        new DiscFingerprint("lair", "sd43", "Dragon's Lair SD 4:3", 640, 480, Ntsc24, 44154, "the standard-definition original", -1, false),
        new DiscFingerprint("lair", "reedit169", "Dragon's Lair 16:9 re-edit", 1280, 720, Ntsc24, 31563, "a different edit than the ROM's frame numbering: not supported, scenes start at the wrong picture", -1, false),
        new DiscFingerprint("ace", "sd43", "Space Ace SD 4:3", 640, 480, Ntsc24, 58643, "the standard-definition original", -1, false),
        new DiscFingerprint("cliff", "24p", "Cliff Hanger 24p", 640, 480, Ntsc24, 40662, "progressive 23.976 fps file (pulldown removed)", -1, false),
        new DiscFingerprint("cliff", "30i", "Cliff Hanger 30i", 640, 480, Ntsc30, 50827, "interlaced 29.97 fps file", -1, false),
        new DiscFingerprint("cobra", "25fps", "Cobra Command 25 fps file", 512, 480, new Rational(25, 1), 38497, "the disc re-timed to 25 fps", -1, false),
        new DiscFingerprint("firefox", "intra", "Firefox all-intra 640x480", 640, 480, Ntsc30, 54084, "one picture per disc frame, every picture is an I picture", -1, false),
        new DiscFingerprint("badlands", "30p", "Badlands 640x480", 640, 480, Ntsc30, 44408, "progressive 29.97 fps file, first picture = disc frame 151", 2, false),
        new DiscFingerprint("roadblaster", "30p", "Road Blaster 512x480", 512, 480, Ntsc30, 54000, "progressive 29.97 fps file, picture = disc frame - 1", 2, false),
        new DiscFingerprint("bega", "30p", "Bega's Battle 512x480", 512, 480, Ntsc30, 46440, "progressive 29.97 fps file, frame file: first picture = disc frame 299 (the scene cuts say the map is picture = disc frame - 300)", 2, false),
        new DiscFingerprint("esh", "30p", "Esh's Aurunmilla 512x480", 512, 480, Ntsc30, 39540, "29.97 fps file, first picture = disc frame 0", 2, false),
        new DiscFingerprint("interstellar", "30p", "Inter Stellar 512x480", 512, 480, Ntsc30, 38379, "29.97 fps file, first picture = disc frame 1 (picture = disc frame - 1)", 2, false),
        new DiscFingerprint("mach3", "30i", "M.A.C.H. 3 512x480", 512, 480, Ntsc30, 53402, "29.97 fps interlaced file, first picture = disc frame 0", 2, true),
        new DiscFingerprint("sdq", "30p", "Super Don Quix-ote 512x480", 512, 480, Ntsc30, 32613, "progressive 29.97 fps file, first picture = disc frame 3600", 2, false),
    };

    /// <summary>
    /// Singe disc movies known by their shape, rate and picture count.
    /// </summary>
    public static readonly IReadOnlyList<(string Game, int Width, int Height, Rational Fps, int Pictures)> KnownSinge = new[]
    {
        ("Time Gal disc", 720, 480, Ntsc30, 65508),
        ("Ninja Hayate disc (PAL-rate file)", 640, 480, new Rational(25, 1), 37435),
        ("Ninja Hayate disc (1080 file)", 1920, 1080, Ntsc30, 62299),
    };

    private static readonly (string? GameId, string Title, Regex Name)[] NameRules =
    {
        ("lair", "Dragon's Lair", new Regex(@"^(lair|dlair|dragonslair|dle\d*|dl)$", RegexOptions.IgnoreCase)),
        ("ace", "Space Ace", new Regex(@"^(ace|spaceace|sae|ace\d*)$", RegexOptions.IgnoreCase)),
        ("cliff", "Cliff Hanger", new Regex(@"^(cliff|cliffhanger|ch)$", RegexOptions.IgnoreCase)),
        ("cobra", "Cobra Command", new Regex(@"^(cobra|cobraab|cc)$", RegexOptions.IgnoreCase)),
        ("firefox", "Firefox", new Regex(@"^(firefox|ffr)$", RegexOptions.IgnoreCase)),
        ("sdq", "Super Don Quix-ote", new Regex(@"^(sdq|sdqshort|sdqshortalt|superdon|superdonquixote)$", RegexOptions.IgnoreCase)),
        ("roadblaster", "Road Blaster", new Regex(@"^(roadblaster|roadblasterv1|rb|blaster)$", RegexOptions.IgnoreCase)),
        ("badlands", "Badlands", new Regex(@"^(badlands|badlandp|badlandh|bl)$", RegexOptions.IgnoreCase)),
        ("esh", "Esh's Aurunmilla", new Regex(@"^(esh|eshalt\d*|eshsaurunmilla|aurunmilla)$", RegexOptions.IgnoreCase)),
        ("interstellar", "Inter Stellar Laser Fantasy", new Regex(@"^(interstellar|interstellarlaserfantasy|ilf)$", RegexOptions.IgnoreCase)),
        ("mach3", "M.A.C.H. 3", new Regex(@"^(mach3|m\.?a\.?c\.?h\.?3|mach)$", RegexOptions.IgnoreCase)),
        ("bega", "Bega's Battle", new Regex(@"^(bega|begar\d*|begasbattle)$", RegexOptions.IgnoreCase)),
        // No game id: the movie exists, but no game here plays it.
        (null, "Dragon's Lair II: Time Warp (not supported)", new Regex(@"^(lair2|dl2|timewarp)$", RegexOptions.IgnoreCase)),
    };

    /// <summary>
    /// Compares scores in hundredths. 0.90 against 0.85 gives 5, which counts as too close.
    /// </summary>
    private static int Gap(DiscCandidate a, DiscCandidate b) => (int)Math.Round((a.Score - b.Score) * 100);

    /// <summary>
    /// Shape alone scores 0.5 (medium), shape and count 0.9 (high), and adding names 1.0. Only an
    /// exact 0 scores none.
    /// </summary>
    private static string Confidence(double score) => score >= 0.9 ? "high" : score >= 0.5 ? "medium" : score > 0 ? "low" : "none";

    /// <summary>
    /// Game hints from the words in a file's name and in the names of up to three enclosing folders.
    /// </summary>
    public static IReadOnlyList<NameHint> HintsFromNames(IEnumerable<string?> paths)
    {
        var hints = new List<NameHint>();

        foreach (var raw in paths)
        {
            // Null and empty paths add no hints.
            if (string.IsNullOrEmpty(raw)) continue;

            // File name first, then enclosing folder names.
            var names = new List<string> { Path.GetFileNameWithoutExtension(raw) };
            // The full path makes the parent folders of a relative path reachable as well.
            var dir = Path.GetDirectoryName(Path.GetFullPath(raw));

            // Stops early at the root, where GetDirectoryName returns null. The root's empty name
            // yields no words.
            for (var i = 0; i < 3 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
                names.Add(Path.GetFileName(dir));

            foreach (var name in names)
            foreach (var word in Regex.Split(name, @"[^A-Za-z0-9]+").Where(t => t.Length > 0))
            {
                foreach (var (game, title, rx) in NameRules)
                {
                    // Each game and title is added once, and the first match wins. Because the
                    // file name is checked before the folders, the evidence names the file when
                    // both match.
                    if (rx.IsMatch(word) && !hints.Any(h => h.GameId == game && h.Title == title))
                        hints.Add(new NameHint(game, title, $"'{name}' contains '{word}'"));
                }
            }
        }

        return hints;
    }

    /// <summary>
    /// Recognises a disc from its movie: the shape and picture count are the fingerprint, and names
    /// only ever add evidence. Names alone, when no shape fits, are offered as a low-confidence hint.
    /// </summary>
    public static Recognition Recognize(VideoHeader? header, int? pictures, IReadOnlyList<NameHint> hints)
    {
        var candidates = new List<DiscCandidate>();

        // Without a header no candidate is built, and names alone are not enough.
        if (header is not null)
        {
            foreach (var f in Known)
            {
                if (!ShapeMatches(header, f))
                    continue;
                // A strict variant is only offered when its picture count matches within its own tolerance.
                if (f.Strict && (pictures is null || !CountMatchesStrictly(pictures.Value, f)))
                    continue;

                // The shape match is the base evidence, so a matching name can add to it but never
                // replace it.
                var score = 0.5;
                var evidence = new List<string>
                {
                    $"shape {f.Width}x{f.Height} at {f.Fps:0.###} fps matches",
                };

                if (pictures is not null)
                {
                    if (CountMatches(pictures.Value, f.Pictures))
                    {
                        score += 0.4;
                        evidence.Add($"{pictures} pictures (expected about {f.Pictures})");
                    }
                    else if (Math.Abs(pictures.Value - f.Pictures) > f.Pictures / 20)
                    {
                        // Only counts more than 5% away lower the score; counts between the match
                        // tolerance and 5% leave it at 0.5. For 44154 expected, 500 off changes
                        // nothing, while 3000 off drops the score to 0.2 (low).
                        score -= 0.3;
                        evidence.Add($"{pictures} pictures, but this disc has about {f.Pictures}");
                    }
                    else
                    {
                        evidence.Add($"{pictures} pictures (expected about {f.Pictures})");
                    }
                }
                else
                {
                    // An unknown count leaves the score at 0.5, so the result can be no better
                    // than medium.
                    evidence.Add("picture count unknown (no index; use --scan to count)");
                }

                if (hints.Any(h => h.GameId == f.GameId))
                {
                    score += 0.1;
                    evidence.Add("the file or folder names fit");
                }

                // Whether the variant's own mapping can play the file it was recognized with.
                var check = VariantCheck.MapFor(f.GameId, f.Info with { FrameCount = pictures ?? f.Pictures });
                // With no picture count, the mapping is checked against the fingerprint's own
                // count. A variant is marked as playable only when MapFor gives no warning.
                var supported = check.Warning is null;

                candidates.Add(new DiscCandidate(
                    f.GameId,
                    f.VariantId,
                    f.Label,
                    Confidence(score),
                    Math.Round(score, 2),
                    supported,
                    string.Join("; ", evidence)));
            }

            // No shape fits: name the discs whose picture count this is, as a weak hint.
            if (candidates.Count == 0 && pictures is not null)
            {
                // Only reached when no shape matched. These candidates get a fixed 0.3 with no
                // variant, and NoWeakHint fingerprints are left out.
                foreach (var k in Known.Where(k => !k.NoWeakHint && CountMatches(pictures.Value, k.Pictures)))
                {
                    candidates.Add(new DiscCandidate(
                        k.GameId,
                        null,
                        $"{k.Label} (other encode?)",
                        "low",
                        0.3,
                        null,
                        $"{pictures} pictures like {k.Label}, but the video is {header.Width}x{header.Height} at {header.FrameRate.ToDouble():0.###} fps"));
                }
            }

            // A plausible name alone, but with a video the shape check did not know.
            if (candidates.Count == 0)
            {
                // Hints without a game id, such as Time Warp, never become candidates. They also
                // never add the 0.1 name bonus, since every fingerprint has a game id.
                foreach (var h in hints.Where(h => h.GameId is not null))
                {
                    candidates.Add(new DiscCandidate(
                        h.GameId,
                        null,
                        h.Title,
                        "low",
                        0.1,
                        null,
                        $"only the names fit ({h.Evidence}); the video's shape is not one the frame mapping was measured on"));
                }
            }
        }

        // OrderByDescending is stable, so equal scores keep the order of Known.
        candidates = candidates.OrderByDescending(c => c.Score).ToList();

        // Two games are ambiguous when their scores are under 0.10 apart. For a 640x480 file at
        // 23.976 fps with no count, Dragon's Lair SD and Space Ace both score 0.5, so the result
        // is ambiguous. With 44154 pictures, Lair scores 0.9 and Ace scores 0.2 (14489 off, which
        // is more than 5% of 58643), so the 70 gap settles it.
        var ambiguous = candidates.Count > 1
            && candidates[0].GameId != candidates[1].GameId
            && Gap(candidates[0], candidates[1]) < 10;

        DiscCandidate best;

        if (candidates.Count == 0)
        {
            // The reason tells a missing header apart from a shape that matched nothing.
            best = new DiscCandidate(null, null, "unknown disc", "none", 0, null,
                header is null
                    ? "no readable video header"
                    : "the video's shape is not one of the known discs");
        }
        else if (ambiguous)
        {
            // The ambiguous result carries no game id but keeps the top score. Its list includes
            // every candidate within 0.10, including other variants of the same game.
            best = new DiscCandidate(null, null, "ambiguous", "low", candidates[0].Score, null,
                $"the video fits more than one game: {string.Join(", ", candidates.Where(c => Gap(candidates[0], c) < 10).Select(c => c.Label))}; a picture count (--scan) or a frame file in a folder named after the game decides");
        }
        else
        {
            best = candidates[0];
        }

        return new Recognition(best, candidates, hints, ambiguous);
    }

    /// <summary>The count check for a strict variant: within its own tolerance.</summary>
    public static bool CountMatchesStrictly(int actual, DiscFingerprint f) =>
        Math.Abs(actual - f.Pictures) <= f.CountTolerance;

    /// <summary>
    /// Allows a difference of about 0.5% of the expected count, and at least two pictures.
    /// </summary>
    public static bool CountMatches(int actual, int expected) =>
        Math.Abs(actual - expected) <= Math.Max(2, expected / 200);

    /// <summary>
    /// Width and height must be equal and the measured rate within 0.02 fps of the fingerprint's.
    /// </summary>
    public static bool ShapeMatches(VideoHeader h, DiscFingerprint f) =>
        h.Width == f.Width && h.Height == f.Height
        && Math.Abs(h.FrameRate.ToDouble() - f.Fps) < 0.02;
}
