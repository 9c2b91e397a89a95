using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace singe</c> plays a Singe game that this test writes: the script seeks the disc,
/// plays it, draws a PNG sprite and text on the overlay, plays a WAV sound and moves the sprite
/// when the injected button press reaches it.
/// </summary>
public class SingeGameTests
{
    const string Script = """
        discSkipToFrame(30)
        discPlay()
        local sprite = spriteLoad("sprite.png")
        local beep = soundLoad("beep.wav")
        local font = fontLoad("font.ttf", 16)
        local pressed = false
        function onOverlayUpdate()
          overlayClear()
          if pressed then spriteDraw(60, 40, sprite) else spriteDraw(4, 4, sprite) end
          fontSelect(font)
          colorForeground(255, 255, 0)
          fontPrint(4, 50, pressed and "HIT" or "WAIT")
          return 1
        end
        function onInputPressed(code)
          if code == 6 then pressed = true; soundPlay(beep) end
        end
        """;

    static (int R, int G, int B) Pixel(PngImage png, int x, int y)
    {
        int i = (y * png.Width + x) * 4;
        return (png.Rgba[i], png.Rgba[i + 1], png.Rgba[i + 2]);
    }

    static bool Red((int R, int G, int B) p) => p.R > 200 && p.G < 60 && p.B < 60;

    static bool Yellow((int R, int G, int B) p) => p.R > 200 && p.G > 200 && p.B < 80;

    [Fact]
    public void PlaysAScriptWithSpriteTextSoundAndInput()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ace-singe-" + Guid.NewGuid().ToString("N"));
        var disc = DiscMaker.Make(dir, frames: 60);
        File.WriteAllText(Path.Combine(dir, "game.singe"), Script);
        DiscMaker.Ffmpeg($"-f lavfi -i color=red:s=16x16 -frames:v 1 \"{Path.Combine(dir, "sprite.png")}\"");
        DiscMaker.Ffmpeg($"-f lavfi -i sine=frequency=880:duration=0.3 \"{Path.Combine(dir, "beep.wav")}\"");
        // No SDL3_ttf here: the block font draws the text whatever the file holds.
        File.WriteAllText(Path.Combine(dir, "font.ttf"), "");
        var shots = Path.Combine(dir, "shots");

        var run = AceRunner.Run(["singe", "--script", Path.Combine(dir, "game.singe"), "--framefile", disc.FrameFile,
            "--max-seconds", "5", "--inject", "lctrl@3", "--screenshot-dir", shots, "--screenshot-every", "2",
            "--write-dir", Path.Combine(dir, "saved")], window: true);

        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        Assert.Contains(AppHost.ReadyLine, run.Stdout);
        Assert.Matches(@"first disc picture (3\d|4\d)", run.Stdout);
        Assert.Contains("sounds played 1", run.Stdout);

        // 176x144 at 11:9, the overlay half of that: one overlay pixel is two screenshot pixels.
        var files = Directory.GetFiles(shots, "shot_*.png").Order().ToArray();
        var before = PngDecoder.Load(files[0]);   // at 2 s
        var after = PngDecoder.Load(files[^1]);   // at 4 s
        Assert.True(Red(Pixel(before, 20, 20)));
        Assert.False(Red(Pixel(after, 20, 20)));
        Assert.True(Red(Pixel(after, 136, 96)));
        foreach (var shot in new[] { before, after })
        {
            Assert.Contains(Enumerable.Range(100, 28).SelectMany(y => Enumerable.Range(8, 40).Select(x => (x, y))), p => Yellow(Pixel(shot, p.x, p.y)));
            // The disc picture is under the overlay: the lower right is the frame's colour, not black.
            var (r, g, b) = Pixel(shot, 170, 140);
            Assert.True(r + g + b > 120);
        }
    }

    [Fact]
    public void AVolumeChosenInThePauseMenuIsHandedBackAtExit()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ace-singe-" + Guid.NewGuid().ToString("N"));
        var disc = DiscMaker.Make(dir, frames: 4);
        var script = Path.Combine(dir, "game.singe");
        File.WriteAllText(script, "discPlay()\n");

        // F10 opens the menu; Down selects the volume, Right twice raises it by two steps.
        var run = AceRunner.Run(["singe", "--script", script, "--framefile", disc.FrameFile, "--max-seconds", "3", "--volume", "0.5",
            "--inject", "menu@1,down@1.4,right@1.6,right@1.8", "--write-dir", Path.Combine(dir, "saved")], window: true);
        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        Assert.Contains("pause menu opened", run.Stdout);
        Assert.EndsWith("ace-settings {\"volume\":0.7}", run.Stdout.TrimEnd());
    }

    /// <summary>P holds the disc; the pause menu opened and closed over it (F10, Esc) leaves it held; the next P resumes it.</summary>
    [Fact]
    public void ThePauseKeyHoldsTheDiscThroughThePauseMenu()
    {
        var dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 150, seconds: 5);
        var script = Path.Combine(dir, "game.singe");
        File.WriteAllText(script, "discPlay()\n");
        var shots = Path.Combine(dir, "shots");

        var run = AceRunner.Run(["singe", "--script", script, "--framefile", disc.FrameFile, "--max-seconds", "4.5",
            "--inject", "p@1,menu@1.5,esc@2,p@3.5", "--screenshot-dir", shots, "--screenshot-every", "0.25",
            "--write-dir", Path.Combine(dir, "saved")], window: true);

        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        var taken = ShotKit.Shots(shots).Select(t => (At: t.Seconds, Picture: ShotKit.Picture(t.Png, disc.Frames))).ToList();
        int held = Assert.Single(taken.Where(t => t.At > 1.2 && t.At < 3.5).Select(t => t.Picture).Distinct());
        Assert.True(taken.Where(t => t.At > 3.9).All(t => t.Picture > held), string.Join(", ", taken));
    }

    /// <summary>
    /// Esc ends the run at once; after keyboardCatchQuit(true) it reaches the script as its quit
    /// code (18) and the run goes on.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheQuitKeyReachesAScriptThatCatchesIt(bool catchQuit)
    {
        var dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 4);
        var script = Path.Combine(dir, "game.singe");
        File.WriteAllText(script, $"keyboardCatchQuit({(catchQuit ? "true" : "false")})\ndiscPlay()\n"
            + "function onInputPressed(code) debugPrint(\"pressed \" .. code) end\n");

        var run = AceRunner.Run(["singe", "--script", script, "--framefile", disc.FrameFile, "--max-seconds", "2",
            "--inject", "esc@1", "--write-dir", Path.Combine(dir, "saved")], window: true);

        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        Assert.Equal(catchQuit, run.Stdout.Contains("script: pressed 18"));
        Assert.Equal(catchQuit, run.Stdout.Contains("--max-seconds reached"));
    }

    [Fact]
    public void ALuaErrorStopsWithItsLineAndAMissingScriptExits3()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ace-singe-" + Guid.NewGuid().ToString("N"));
        var disc = DiscMaker.Make(dir, frames: 4);
        var script = Path.Combine(dir, "bad.singe");
        File.WriteAllText(script, "discPlay()\nlocal x = nil\nx.y = 1\n");

        var bad = AceRunner.Run(["singe", "--script", script, "--framefile", disc.FrameFile, "--write-dir", Path.Combine(dir, "saved")], window: true);
        Assert.Equal(ExitCodes.RuntimeFailure, bad.ExitCode);
        Assert.Contains("bad.singe:3: attempt to index local 'x'", bad.Stderr);

        var missing = AceRunner.Run(["singe", "--script", Path.Combine(dir, "none.singe"), "--framefile", disc.FrameFile]);
        Assert.Equal(ExitCodes.MissingFiles, missing.ExitCode);
        Assert.Contains("Script not found", missing.Stderr);
    }
}
