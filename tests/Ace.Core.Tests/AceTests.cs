using Ace.Core.Catalog;
using Ace.Core.Library;
using Ace.Core.Play;
using Ace.Core.Settings;
using TestKit;

namespace Ace.Core.Tests;

/// <summary>The jobs that run the real ace: its catalog, its probe of a disc, and a game played under xvfb.</summary>
public class AceTests
{
    /// <summary>A Singe folder: a script beside a disc made with ffmpeg.</summary>
    private static PlayTarget SingeGame(TempDir dir, AceCatalog catalog)
    {
        var disc = DiscMaker.Make(Path.Combine(dir.Path, "games", "maze"), frames: 60, seconds: 2, name: "maze");
        File.WriteAllText(Path.Combine(dir.Path, "games", "maze", "maze.singe"),
            "function onOverlayUpdate() return 0 end\nfunction onInputPressed(key) end\nfunction onInputReleased(key) end\ndiscPlay()\n");
        var library = new Library.Library(catalog, () => []);
        library.SetFolders([Path.Combine(dir.Path, "games")]);
        library.Rescan();
        var entry = Assert.Single(library.Entries);
        Assert.Equal("singe:maze", entry.GameId);
        return entry.Versions[0].Target!;
    }

    [AceFact]
    public async Task CatalogLoaderReadsAce()
    {
        using var dir = new TempDir();
        var cache = Path.Combine(dir.Path, "cache");
        var catalog = await CatalogLoader.LoadAsync(TestAce.Location(dir.Path), cache);

        Assert.NotEmpty(catalog.Version);
        Assert.Contains("Space", catalog.KeyNames);
        Assert.NotEmpty(catalog.PadControls);
        Assert.True(Assert.Single(catalog.Games, g => g.IsSinge).HasOption("--script"));
        var lair = Assert.Single(catalog.Games, g => g.Id == "lair");
        Assert.Equal("lair.zip", lair.RomZip);
        Assert.Equal(["rom", "lair"], lair.FixedArgs);
        Assert.NotEmpty(lair.Actions);
        Assert.True(lair.Meta!.ClipEnd > lair.Meta.ClipStart);
        // Every option is of a kind the options page can edit and check.
        var kinds = new[] { "flag", "int", "float", "enum", "path", "hex", "rational", "pair", "size", "tuple", "string" };
        Assert.All(catalog.Games.SelectMany(g => g.Groups).SelectMany(g => g.Options), o => Assert.Contains(o.Type, kinds));
        Assert.Single(Directory.GetFiles(cache, "catalog-*.json"));
        Assert.Equal(catalog.Games.Count, (await CatalogLoader.LoadAsync(TestAce.Location(dir.Path), cache)).Games.Count);
    }

    [AceFact]
    public async Task ProbeRecognisesDiscsThroughAce()
    {
        using var dir = new TempDir();
        var ace = TestAce.Location(dir.Path);
        var catalog = await CatalogLoader.LoadAsync(ace, Path.Combine(dir.Path, "cache"));
        var target = SingeGame(dir, catalog);

        // A disc of the shape a Super Don Quix-ote disc has, in a folder whose names say so: the framefile's own
        // name is no catalog id, the probe names the game.
        var folder = Directory.CreateDirectory(Path.Combine(dir.Path, "games", "superdon")).FullName;
        DiscMaker.Ffmpeg($"-f lavfi -i testsrc=size=512x480:rate=30000/1001 -frames:v 12 -c:v mpeg2video -f mpeg2video \"{Path.Combine(folder, "superdon.m2v")}\"");
        File.WriteAllText(Path.Combine(folder, "superdon.txt"), ".\n0 superdon.m2v\n");

        var probe = new AceProbe(ace, Path.Combine(dir.Path, "cache", "probe.txt"));
        var library = new Library.Library(catalog, () => [], identify: probe.Identify, singeKnown: probe.IsKnownSinge);
        library.SetFolders([Path.Combine(dir.Path, "games")]);
        library.Rescan();
        var sdq = Assert.Single(library.Entries, e => e.GameId == "sdq");
        Assert.Equal("Needs the sdq ROM set", sdq.NotPlayableReason);
        Assert.False(probe.IsKnownSinge(target.Script!, target.FrameFile!));
        // The answers are kept: a new probe reads them from its cache.
        Assert.Equal("sdq", new AceProbe(ace, Path.Combine(dir.Path, "cache", "probe.txt")).Identify(Path.Combine(folder, "superdon.txt"))!.GameId);

        // The check before a start runs the game's own command line with --dry-run --json.
        var paths = new AppPaths(dir.Path, "");
        var check = new DiscProbe(ace, paths, () => new AceSettings());
        var report = await check.CheckAsync(target);
        Assert.True(report.Ok, report.Stderr);
        Assert.All(report.Warnings, w => Assert.NotEmpty(w.Code));
        var missingRoms = await check.CheckAsync(sdq.Versions[0].Target! with { RomsPath = Path.Combine(dir.Path, "no-roms") });
        Assert.False(missingRoms.Ok);
        Assert.Contains("ROM set not found", missingRoms.Stderr);
    }

    [AceFact]
    public async Task CalibrationQueueRunsWhenNothingElseDoes()
    {
        using var dir = new TempDir();
        var ace = TestAce.Location(dir.Path);
        var target = SingeGame(dir, await CatalogLoader.LoadAsync(ace, Path.Combine(dir.Path, "cache")));
        var shots = Path.Combine(dir.Path, "shots");
        var args = CommandBuilder.Build(target, null, new AceSettings(), new AppPaths(dir.Path, ""), dryRun: false)
            .Concat(["--max-seconds", "1", "--screenshot-dir", shots, "--screenshot-every", "0.5"]).ToList();

        var busy = true;
        using var queue = new CalibrationQueue(ace, () => busy);
        queue.Add(args);
        queue.Add(args);                     // queued once
        Assert.False(queue.WaitIdle(TimeSpan.FromSeconds(1)));
        Assert.False(Directory.Exists(shots));
        busy = false;
        Assert.True(queue.WaitIdle(TimeSpan.FromSeconds(60)));
        Assert.NotEmpty(Directory.GetFiles(shots, "*.png"));
    }

    [AceFact]
    public async Task PlaySessionRunsAGame()
    {
        using var dir = new TempDir();
        var ace = TestAce.Location(dir.Path);
        var catalog = await CatalogLoader.LoadAsync(ace, Path.Combine(dir.Path, "cache"));
        var target = SingeGame(dir, catalog);
        var args = CommandBuilder.Build(target, null, new AceSettings(), new AppPaths(dir.Path, ""), dryRun: false);

        var windows = 0;
        var played = await new PlaySession(ace).RunAsync([.. args, "--max-seconds", "3"], () => windows++, CancellationToken.None);
        Assert.True(played.StartedOk, played.Stderr);
        Assert.Equal((0, false, null, 1), (played.ExitCode, played.Cancelled, played.Message, windows));

        // Esc in the launcher cancels: the game is stopped once its window is up.
        using var stop = new CancellationTokenSource();
        var cancelled = await new PlaySession(ace).RunAsync([.. args, "--max-seconds", "60"], () => stop.Cancel(), stop.Token);
        Assert.True(cancelled.StartedOk);
        Assert.True(cancelled.Cancelled);
        Assert.Null(cancelled.Message);
    }
}
