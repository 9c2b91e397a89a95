/*
 * Checks fixed inputs against the rules the launcher depends on. These cover option validation and
 * the options page for TestCatalog.Lair, Windows argument quoting, the PadGate's quiet period and
 * key naming. They also cover the bindings and settings files written under a temporary folder.
 * Error messages are compared word for word, so any change to user-facing text in OptionEdit means
 * changing these cases too.
 */
using Ace.Core.Play;
using Ace.Core.Settings;

namespace Ace.Core.Tests;

/// <summary>The rules the launcher's jobs rest on: option checks, argument quoting, the pad gate, bindings and settings.</summary>
public class RulesTests
{
    /// <summary>
    /// Values come typed (long, double) or as text, and a null error means the value is accepted.
    /// </summary>
    [Theory]
    [InlineData("--lives", 4L, null)]
    [InlineData("--lives", "6", "Lives must be at most 5.")]
    [InlineData("--lives", "2.5", "Lives must be a whole number.")]
    [InlineData("--speed", 0.0, "Speed must be more than 0.")]
    [InlineData("--speed", "1,5", "Speed must be a number.")]
    [InlineData("--difficulty", "HARD", null)]
    [InlineData("--difficulty", "mad", "Difficulty must be one of: easy, hard.")]
    [InlineData("--attract", "true", "Attract sound must be on or off.")]
    [InlineData("--dip", "C8", null)]
    [InlineData("--dip", "C8A", "DIP switches must be two hex digits, like C8.")]
    public void OptionValuesAreChecked(string option, object value, string? error)
        => Assert.Equal(error, OptionEdit.Validate(TestCatalog.Lair.Option(option)!, value));

    [Fact]
    public void OptionsPageListsAndStoresTimingPerVersion()
    {
        var lair = TestCatalog.Lair;
        // Options the launcher sets itself, and tools, are never on the page; hidden ones only in the advanced view.
        Assert.Equal(["--lives", "--speed", "--attract", "--difficulty", "--dip", "--frame-offset"],
            OptionEdit.PageFor(lair, advanced: true).SelectMany(p => p.Options).Select(o => o.Name));
        // The basic view keeps only the game and timing groups.
        Assert.Equal(["game", "timing"], OptionEdit.PageFor(lair, advanced: false).Select(p => p.Group.Id));
        Assert.Equal([OptionControl.Number, OptionControl.Toggle, OptionControl.Choice, OptionControl.Text],
            new[] { "--lives", "--attract", "--difficulty", "--dip" }.Select(n => OptionEdit.ControlKind(lair.Option(n)!)));

        var game = new GameSettings();
        var offset = lair.Option("--frame-offset")!;
        // --frame-offset is kept per version name and --lives for the whole game, so the lives
        // value still reads back for b.txt.
        OptionEdit.Store(game, offset, "a.txt", 3);
        OptionEdit.Store(game, lair.Option("--lives")!, "a.txt", 2);
        // Version names ignore case: a value stored for a.txt reads back for A.TXT.
        Assert.Equal(3, OptionEdit.Read(game, offset, "A.TXT"));
        Assert.Null(OptionEdit.Read(game, offset, "b.txt"));
        Assert.Equal(2, OptionEdit.Read(game, lair.Option("--lives")!, "b.txt"));
        OptionEdit.Clear(game, offset, "b.txt");
        OptionEdit.Clear(game, offset, "a.txt");
        Assert.Null(OptionEdit.Read(game, offset, "a.txt"));
        // Clearing a version that holds nothing does not create an entry for it.
        Assert.False(game.VersionValues.ContainsKey("b.txt"));
    }

    [Theory]
    [InlineData(new[] { "rom", "lair" }, "rom lair")]
    [InlineData(new[] { "C:\\My Games\\", "" }, "\"C:\\My Games\\\\\" \"\"")]
    [InlineData(new[] { "a\\\"b c" }, "\"a\\\\\\\"b c\"")]
    public void ArgumentsAreQuotedForWindows(string[] args, string line) => Assert.Equal(line, ArgvQuote.Join(args));

    [Fact]
    public void PadGateOpensAfterAQuarterSecondReleased()
    {
        // Times are seconds passed by the caller.
        var gate = new PadGate();
        Assert.False(gate.Allow(anyDown: true, 0.0));
        Assert.False(gate.Allow(false, 1.0));
        Assert.False(gate.Allow(true, 1.2));    // pressed again: the quiet period starts over
        Assert.False(gate.Allow(false, 1.3));
        // The quiet period runs from the first release seen: released at 1.3, the gate opens at
        // 1.6, more than 0.25 s later.
        Assert.True(gate.Allow(false, 1.6));
        Assert.True(gate.Allow(true, 1.7));     // open until Reset
        gate.Reset();
        Assert.False(gate.Allow(false, 2.0));
    }

    [Theory]
    [InlineData("F5", "F5")]
    [InlineData("D7", "7")]
    [InlineData("NumPad3", "Keypad3")]
    [InlineData("Return", "Enter")]
    [InlineData("Next", "PageDown")]
    [InlineData("Oem2", "Slash")]
    [InlineData("F13", null)]
    [InlineData("VolumeUp", null)]
    public void KeysGetAceNames(string wpfKey, string? name) => Assert.Equal(name, Bindings.KeyName(wpfKey));

    [Fact]
    public void BindingsFileHoldsOnlyKnownMappings()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "user", "bindings.json");
        var settings = new AceSettings();
        var game = new GameSettings();
        // An unknown key name is dropped, so start keeps only its pad mapping.
        game.Keys["coin"] = ["C", "Space"];
        game.Keys["start"] = ["NoSuchKey"];
        game.Pads["start"] = ["start"];
        settings.Games["lair"] = game;

        // Returns true when a file was written.
        Assert.True(Bindings.Write(path, settings, TestCatalog.Lair, "lair", TestCatalog.Catalog.KeyNames, TestCatalog.Catalog.PadControls));
        var games = (Dictionary<string, object?>)Json.ParseObject(File.ReadAllText(path))["games"]!;
        var actions = (Dictionary<string, object?>)games["lair"]!;
        Assert.Equal(new object[] { "C", "Space" }, ((Dictionary<string, object?>)actions["coin"]!)["keys"] as object[]);
        var start = (Dictionary<string, object?>)actions["start"]!;
        Assert.False(start.ContainsKey("keys"));
        Assert.Equal(new object[] { "start" }, start["pad"] as object[]);

        // With nothing mapped any more the stale file goes.
        settings.Games.Clear();
        // Without a game entry, Write returns false and deletes the old file.
        Assert.False(Bindings.Write(path, settings, TestCatalog.Lair, "lair"));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void SettingsStoreKeepsSettingsAndQuarantinesABadFile()
    {
        using var dir = new TempDir();
        var file = Path.Combine(dir.Path, "User", "settings.json");
        var store = new SettingsStore(file);
        var settings = store.Load();
        settings.GameVolume = 0.25;
        settings.Folders.Add("/games");
        // Stored as LAIR and read back as lair, so game keys ignore case.
        settings.Games["LAIR"] = new GameSettings { Favourite = true, Values = { ["--lives"] = 5 } };
        store.Save(settings);
        // Saving over an existing file must succeed.
        store.Save(settings);   // the second save replaces the first

        var read = store.Load();
        Assert.Equal(0.25, read.GameVolume);
        // MenuVolume was never set, so its default of 0.7 comes back.
        Assert.Equal(0.7, read.MenuVolume);
        Assert.Equal(new[] { "/games" }, read.Folders);
        Assert.True(read.Games["lair"].Favourite);
        Assert.Equal(5, read.Games["lair"].Values["--lives"]);

        // A truncated file loads as defaults (GameVolume 1.0), and its text is kept beside it with
        // a .bad suffix.
        File.WriteAllText(file, "{ \"gameVolume\": ");
        Assert.Equal(1.0, store.Load().GameVolume);
        Assert.Equal("{ \"gameVolume\": ", File.ReadAllText(file + ".bad"));
    }
}
