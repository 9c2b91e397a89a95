/*
 * Runs the built ace program as a child process through AceRunner and checks its exit code, stdout
 * and stderr for each job. The jobs are help and version, the JSON catalog, disc probing, dry runs
 * of a ROM game and a Singe game, and the bindings check. Inputs are made fresh in a temporary
 * folder by the TestKit helpers: DiscMaker builds discs, RomMaker builds ROM zips, and
 * ShotKit.TempDir provides the folder. Failures are checked against the ExitCodes constants and
 * against message text, so changing a message in the program means changing the matching assertion
 * here.
 */
using System.Text.Json;
using RennoRex.App.Cli;
using RennoRex.Boards.Lair;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// The jobs, each run through the built <c>ace</c> as a user runs it: help, version,
/// catalog, probe, dry run, bindings and the exit codes.
/// </summary>
public class AceJobsTests
{
    /// <summary>
    /// Every ROM game id the program must offer. The help and catalog tests both check against this
    /// list, so adding a game to the program without adding it here makes the catalog test fail on
    /// its exact id comparison.
    /// </summary>
    static readonly string[] Games = ["lair", "ace", "cliff", "cobra", "firefox", "sdq", "roadblaster", "badlands", "bega", "esh", "interstellar", "mach3"];

    [Fact]
    public void HelpListsEveryGameAndOption()
    {
        // The full help text is taken once and used as the reference. The other spellings of help
        // below must match it byte for byte.
        var help = AceRunner.Run(["--help"]);
        Assert.Equal(0, help.ExitCode);
        foreach (var game in Games)
            Assert.Contains($"ace rom {game} ", help.Stdout);
        Assert.Contains("ace singe --script", help.Stdout);
        // Every option in the program's own OptionTable must appear in the help text, so an option
        // added to the table without help text fails here.
        foreach (var spec in OptionTable.All)
            Assert.Contains(spec.Name, help.Stdout);
        // -h, help and a bare ace give the same text.
        foreach (string[] other in new[] { new[] { "-h" }, ["help"], [] })
            Assert.Equal(help.Stdout, AceRunner.Run(other).Stdout);

        var version = AceRunner.Run(["--version"]);
        Assert.Equal(0, version.ExitCode);
        // The pattern is anchored to the start of stdout, so any text printed before the version
        // line fails this check.
        Assert.Matches(@"^ace \d+\.\d+", version.Stdout);
    }

    [Fact]
    public void CatalogIsJsonAndAnUnknownGameFails()
    {
        // The catalog is read back by Ace.Core's own CatalogLoader, the same reader the launcher
        // uses. That makes the program's output and the launcher's reader agree on one schema.
        var catalog = AceRunner.Run(["catalog", "--json"]);
        Assert.Equal(0, catalog.ExitCode);
        // The launcher's own reader takes it: every game, and one type name per kind (flag, not
        // switch; float, not double).
        var read = Ace.Core.Catalog.CatalogLoader.Parse(catalog.Stdout);
        // Both sides are sorted before comparing, so the order of games in the output does not
        // matter, but a missing or extra id does. The expected set is the ROM games plus singe,
        // thirteen ids in all.
        Assert.Equal(Games.Append("singe").Order(), read.Games.Select(g => g.Id).Order());
        // This collects the distinct type names over every option of every game, so the checks
        // below hold across the whole catalog and not only for one game.
        var types = read.Games.SelectMany(g => g.Groups).SelectMany(g => g.Options).Select(o => o.Type).ToHashSet();
        Assert.Contains("flag", types);
        Assert.Contains("float", types);
        Assert.DoesNotContain("switch", types);
        Assert.DoesNotContain("double", types);

        // With --game, the output still has a games array, and the named game is its first
        // element.
        var one = AceRunner.Run(["catalog", "--json", "--game", "cobra"]);
        Assert.Equal("cobra", JsonDocument.Parse(one.Stdout).RootElement.GetProperty("games")[0].GetProperty("id").GetString());

        // An unknown id is treated as a bad argument, not as an empty catalog.
        var none = AceRunner.Run(["catalog", "--json", "--game", "nosuch"]);
        Assert.Equal(ExitCodes.BadArguments, none.ExitCode);
        Assert.Contains("Unknown game 'nosuch'", none.Stderr);
    }

    [Fact]
    public void ProbeNamesTheVariantAndMissesAFrameFile()
    {
        // The disc is made under the name cobra, and its video is then replaced so that its shape
        // matches the 25 fps Cobra Command file.
        var dir = ShotKit.TempDir();
        // A 512x480 25 fps disc has the shape of the 25 fps Cobra Command file.
        var disc = DiscMaker.Make(dir, frames: 4, name: "cobra");
        // This overwrites the maker's video with four frames of ffmpeg's testsrc pattern, at
        // 512x480, 25 frames per second and a 4:3 aspect. The probe must therefore judge the disc
        // by these properties and not by the default disc.
        DiscMaker.Ffmpeg($"-f lavfi -i testsrc=size=512x480:rate=25 -frames:v 4 -c:v mpeg2video -aspect 4:3 -f mpeg2video \"{disc.VideoPath}\"");

        // --json makes stdout a document with a match object, and --scan asks for the variant to
        // be identified. The test reads the game id and the variant name from that match.
        var probe = AceRunner.Run(["probe", "--framefile", disc.FrameFile, "--json", "--scan"]);
        Assert.Equal(0, probe.ExitCode);
        var match = JsonDocument.Parse(probe.Stdout).RootElement.GetProperty("match");
        Assert.Equal("cobra", match.GetProperty("gameId").GetString());
        Assert.Equal("25fps", match.GetProperty("variant").GetString());

        // The frame file path points at a file that is never created, so the probe must stop with
        // the missing-files code before doing anything else.
        var missing = AceRunner.Run(["probe", "--framefile", Path.Combine(dir, "none.txt")]);
        Assert.Equal(ExitCodes.MissingFiles, missing.ExitCode);
        Assert.Contains("Frame file not found", missing.Stderr);
    }

    [Fact]
    public void DryRunResolvesARomAndASingeGame()
    {
        var dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 4);
        // The set is built from the lair definition's own file list of name, size and CRC, so it
        // passes the loader's checks without any real ROM data.
        var files = GameProfile.Lair.Definition.Regions.SelectMany(r => r.Files).Select(f => (f.Name, f.ExpectedFileSize, f.Crc));
        var zip = RomMaker.Build(dir, "lair", files);

        // A dry run resolves and checks everything and prints the result as JSON, but it never
        // starts the game.
        var rom = AceRunner.Run(["rom", "lair", "--roms", zip, "--framefile", disc.FrameFile, "--lives", "3", "--dry-run", "--json"]);
        Assert.Equal(0, rom.ExitCode);
        var json = JsonDocument.Parse(rom.Stdout).RootElement;
        Assert.True(json.GetProperty("ok").GetBoolean());
        // The echoed command keeps the user's options in the order given and drops --dry-run and
        // --json. For example, with zip as /t/lair.zip, the expected text is "ace rom lair --roms
        // /t/lair.zip --framefile <frame file> --lives 3".
        Assert.Equal($"ace rom lair --roms {zip} --framefile {disc.FrameFile} --lives 3", json.GetProperty("command").GetString());
        // The DIP report lists each setting it resolved. --lives must be one of them and must be
        // flagged as given, because the user set it on the command line.
        Assert.Contains(json.GetProperty("dip").GetProperty("settings").EnumerateArray(),
            s => s.GetProperty("option").GetString() == "--lives" && s.GetProperty("given").GetBoolean());

        var script = Path.Combine(dir, "game.singe");
        File.WriteAllText(script, "discPlay()\n");
        var singe = AceRunner.Run(["singe", "--script", script, "--framefile", disc.FrameFile, "--dry-run", "--json"]);
        Assert.Equal(0, singe.ExitCode);
        json = JsonDocument.Parse(singe.Stdout).RootElement;
        Assert.Equal($"ace singe --script {script} --framefile {disc.FrameFile}", json.GetProperty("command").GetString());
        // The disc maker writes no index for this disc, so the dry run still succeeds but must
        // report the index-missing warning code.
        Assert.Contains(json.GetProperty("warnings").EnumerateArray(), w => w.GetProperty("code").GetString() == "index-missing");

        // A value that is not a number for --volume stops the run with a bad-arguments exit, even
        // though --dry-run was asked for.
        var bad = AceRunner.Run(["singe", "--script", script, "--framefile", disc.FrameFile, "--volume", "loud", "--dry-run"]);
        Assert.Equal(ExitCodes.BadArguments, bad.ExitCode);
        Assert.Contains("--volume needs a number between 0 and 4", bad.Stderr);
    }

    [Fact]
    public void BindingsAreCheckedBeforeTheRun()
    {
        var dir = ShotKit.TempDir();
        var bindings = Path.Combine(dir, "bindings.json");
        // The bindings file is valid JSON, but it names a key that does not exist for the singe
        // game's button1.
        File.WriteAllText(bindings, """{ "schemaVersion": 1, "games": { "singe": { "button1": { "keys": ["NoSuchKey"] } } } }""");
        // The script and frame file are never written. A bad key still gives bad-arguments and not
        // missing-files, which shows the bindings outcome is decided ahead of those files. The
        // array ends at --bindings so that each run can append its own path.
        string[] run = ["singe", "--script", Path.Combine(dir, "game.singe"), "--framefile", Path.Combine(dir, "disc.txt"), "--bindings"];

        // The collection spread appends the bindings path as the value for the trailing
        // --bindings.
        var bad = AceRunner.Run([.. run, bindings]);
        Assert.Equal(ExitCodes.BadArguments, bad.ExitCode);
        Assert.Contains("NoSuchKey", bad.Stderr);

        // A bindings path that does not exist gives the missing-files code, the same code used for
        // absent game files.
        var missing = AceRunner.Run([.. run, Path.Combine(dir, "none.json")]);
        Assert.Equal(ExitCodes.MissingFiles, missing.ExitCode);
        Assert.Contains("Bindings file not found", missing.Stderr);
    }
}
