/*
 * Builds a small games folder in a temporary directory, scans it into a Library and checks what
 * the scan finds. It then checks the launcher's sorted, filtered and favourite-marking view of
 * those entries, and the command line CommandBuilder makes for one found version. Scan is the
 * shared setup for three of the tests, and all of them read their catalog from TestCatalog. The
 * last test checks how the catalog's fields are read, without touching any files.
 */
using Ace.Core.Catalog;
using Ace.Core.Library;
using Ace.Core.Play;
using Ace.Core.Settings;

namespace Ace.Core.Tests;

/// <summary>The library of found games, the list the launcher shows of it, and the command line that starts one.</summary>
public class LibraryTests
{
    /// <summary>
    /// A games folder: a ROM disc with its ROM set, two Singe folders, a disc of a game ace doesn't have and a
    /// hidden folder. The videos are only looked for, so a few bytes stand in for them.
    /// </summary>
    private static Library.Library Scan(TempDir dir)
    {
        // The frame file names lair.m2v at frame 0; the .ogg beside it becomes the version's
        // AudioPath, and the sibling roms folder holding lair.zip becomes its RomsPath.
        dir.File("lair/lair.txt", ".\n0 lair.m2v\n");
        dir.File("lair/lair.m2v", "video");
        dir.File("lair/lair.ogg", "audio");
        dir.File("roms/lair.zip", "zip");
        // "the ark" is there so the launcher test can check that a leading "the" is ignored when
        // sorting.
        foreach (var name in new[] { "maze", "the ark" })
        {
            dir.File($"singe/{name}/{name}.singe", "discPlay()");
            dir.File($"singe/{name}/{name}.txt", ".\n0 disc.m2v\n");
            dir.File($"singe/{name}/disc.m2v", "video");
        }
        // thing's disc is listed as unplayable; notes.txt and the hidden folder yield no entries,
        // so the scan finds exactly four games.
        dir.File("other/thing.txt", ".\n100 thing.m2v\n");
        dir.File("other/thing.m2v", "video");
        dir.File("other/notes.txt", "just words");
        dir.File(".cache/hidden.txt", ".\n0 hidden.m2v\n");
        dir.File(".cache/hidden.m2v", "video");
        // The delegate gives the game ids to hide: an empty list hides none here, while the
        // watching test hides lair with it.
        var library = new Library.Library(TestCatalog.Catalog, () => []);
        library.SetFolders([dir.Path]);
        // Rescan fills Entries before it returns, so callers can read them at once.
        library.Rescan();
        return library;
    }

    [Fact]
    public void LibraryFindsAndNamesEachGame()
    {
        using var dir = new TempDir();
        var entries = Scan(dir).Entries;

        // Dragon's Lair takes its title from the catalog; the Singe games and thing take theirs
        // from their file and folder names.
        Assert.Equal(["Dragon's Lair", "maze", "the ark", "thing"], entries.Select(e => e.Title));
        var lair = entries[0];
        Assert.Equal("lair", lair.GameId);
        Assert.True(lair.IsPlayable);
        var version = Assert.Single(lair.Versions);
        Assert.Equal(Path.Combine(dir.Path, "roms"), version.Target.RomsPath);
        Assert.Equal(Path.Combine(dir.Path, "lair", "lair.ogg"), version.AudioPath);
        // Singe folders get a "singe:" prefix, and their settings key is that same id.
        Assert.Equal("singe:maze", entries[1].GameId);
        Assert.Equal(Path.Combine(dir.Path, "singe", "maze", "disc.m2v"), entries[1].Versions[0].VideoPath);
        Assert.Equal("singe:maze", entries[1].Versions[0].Target.SettingsKey);
        Assert.Equal("ace can't run this game yet", entries[3].NotPlayableReason);
    }

    [Fact]
    public void LibraryWatchesItsFolders()
    {
        using var dir = new TempDir();
        using var library = new Library.Library(TestCatalog.Catalog, () => ["lair"]);
        // The second folder is never created, so Start has to cope with a folder that is missing.
        library.SetFolders([dir.Path, Path.Combine(dir.Path, "unplugged")]);
        library.Start();
        Assert.Empty(library.Entries);
        using var changed = new ManualResetEventSlim();
        library.Changed += changed.Set;
        dir.File("lair/lair.m2v", "video");
        dir.File("lair/lair.txt", ".\n0 lair.m2v\n");     // a removed game stays hidden
        dir.File("maze/maze.m2v", "video");
        dir.File("maze/maze.txt", ".\n0 maze.m2v\n");
        // The watcher reports on its own thread, so the test waits up to ten seconds for Changed
        // to fire.
        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
        // Both discs were written, but lair is in the hidden list, so maze is the only entry.
        Assert.Equal("maze", Assert.Single(library.Entries).GameId);
    }

    [Fact]
    public void LauncherModelSortsAndKeepsFavourites()
    {
        using var dir = new TempDir();
        var settings = new AceSettings();
        // none.json is never written, so GameInfo loads from a file that doesn't exist.
        var model = new LauncherModel(Scan(dir), settings, GameInfo.Load(Path.Combine(dir.Path, "none.json")));

        // "The" is not sorted by, and unplayable games are listed apart.
        Assert.Equal(["the ark", "Dragon's Lair", "maze"], model.Visible.Select(e => e.Title));
        Assert.Equal("thing", Assert.Single(model.Unsupported).GameId);
        // All comes first and Favourites last, with the catalog's categories between them in
        // sorted order.
        Assert.Equal([LauncherModel.AllCategory, "Arcade", "Laserdisc", LauncherModel.FavouritesCategory], model.Categories);

        // The category is matched regardless of case and kept in the model's own spelling.
        model.Category = "laserdisc";
        Assert.Equal("Laserdisc", model.Category);
        Assert.Equal("lair", Assert.Single(model.Visible).GameId);

        model.Category = LauncherModel.AllCategory;
        // Game ids are matched regardless of case; the favourite is stored in the settings under
        // the lower-case id.
        model.SelectGame("SINGE:MAZE");
        Assert.True(model.ToggleFavourite());
        Assert.True(settings.Games["singe:maze"].Favourite);
        model.Category = LauncherModel.FavouritesCategory;
        Assert.Equal("singe:maze", Assert.Single(model.Visible).GameId);
        Assert.Equal(0, model.SelectedIndex);

        // Moving stops at the end; a view left empty has no selection.
        model.Category = LauncherModel.AllCategory;
        // maze is last of the three visible games, so moving forward leaves it selected.
        model.Move(1);
        Assert.Equal("the ark", model.Visible[0].Title);
        Assert.Equal("maze", model.Selected!.Title);
        // The toggle now returns false because it removes the favourite, which leaves the
        // Favourites view empty.
        Assert.False(model.ToggleFavourite());
        model.Category = LauncherModel.FavouritesCategory;
        Assert.Null(model.Selected);
    }

    [Fact]
    public void CommandLineFollowsTheCatalogOptions()
    {
        using var dir = new TempDir();
        var target = Scan(dir).Entries[0].Versions[0].Target;
        var paths = new AppPaths(dir.Path, "");
        var settings = new AceSettings { GameVolume = 0.5, View = "couch" };
        var game = new GameSettings();
        game.Values["--lives"] = 5;
        game.Values["--attract"] = true;
        game.Values["--difficulty"] = "EASY";     // the default: left out
        game.Values["--speed"] = -1.0;            // not allowed: left out
        game.Values["--roms"] = "/elsewhere";     // set by the launcher itself
        // Only the values under this target's VersionKey are added; the "other.txt" set doesn't
        // override --lives.
        game.VersionValues[target.VersionKey] = new() { ["--frame-offset"] = 2 };
        game.VersionValues["other.txt"] = new() { ["--lives"] = 1 };

        var args = CommandBuilder.Build(target, game, settings, paths, dryRun: false, json: false, display: 2, bindings: "/b.json");
        // A true flag is written alone, with no value after it. Neither the display number nor the
        // couch view adds any argument for this target.
        Assert.Equal(["rom", "lair", "--roms", target.RomsPath, "--framefile", target.FrameFile!, "--write-dir", paths.AceWrite,
            "--volume", "0.5", "--bindings", "/b.json", "--lives", "5", "--attract", "--frame-offset", "2"], args);

        // The check the launcher runs before a start: JSON only rides with --dry-run.
        var check = CommandBuilder.Build(target, null, new AceSettings(), paths, dryRun: true, json: true);
        // Skip(8) drops the mode, the game id and the three path pairs. The default volume is
        // written as "1", and with no bindings given there is no --bindings.
        Assert.Equal(["--volume", "1", "--json", "--dry-run"], check.Skip(8));
    }

    [Fact]
    public void CatalogFieldsAreMappedByHand()
    {
        var catalog = TestCatalog.Catalog;
        Assert.Equal((1, "9.9"), (catalog.SchemaVersion, catalog.Version));
        Assert.Equal(["a", "start"], catalog.PadControls);
        var lair = TestCatalog.Lair;
        Assert.Equal("lair.zip", lair.RomZip);
        // The second catalog game is a Singe game, so it has neither a ROM zip nor metadata.
        Assert.Null(catalog.Games[1].RomZip);
        Assert.True(catalog.Games[1].IsSinge);
        Assert.Equal(["1"], lair.Actions[1].DefaultKeys);
        Assert.Equal("", lair.Controls[0].Gamepad);
        // Option names are matched regardless of case.
        var difficulty = lair.Option("--DIFFICULTY")!;
        // The default is kept as its lower-case value, and LabelOf turns the value "hard" into its
        // label.
        Assert.Equal(("game", "easy", "Hard"), (difficulty.GroupId, difficulty.Default as string, difficulty.LabelOf("hard")));
        Assert.True(lair.Option("--speed")!.MinExclusive);
        Assert.Equal(3, lair.Option("--lives")!.Default);
        // The preview comes in pictures of the variant's own rate; the launcher's clip window is in seconds.
        var meta = lair.Meta!;
        Assert.Equal((1983, "Dragon's Lair"), (meta.Year ?? 0, meta.Title));
        Assert.Equal([2.0, 16.0, 6.0], new[] { meta.ClipStart ?? 0, meta.ClipEnd ?? 0, meta.ThumbSeconds ?? 0 });
        Assert.Equal(["Laserdisc", "Arcade"], meta.Categories);
        Assert.Null(catalog.Games[1].Meta);
    }
}
