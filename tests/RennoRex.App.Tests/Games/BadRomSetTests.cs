/*
 * Checks that a ROM game refuses a bad set before it reaches its ready state. For each game, the
 * test builds two zips from the game's own definition: in one, a single file is damaged, and in
 * the other, a single file is left out. It then runs ace on each zip and checks the exit code, the
 * loader's message for the file concerned, and that the ready line never appeared on stdout.
 */
using RennoRex.App.Cli;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom GAME</c> on a set whose one file is spoiled (half its size, or its CRC one bit off),
/// then on a set without one file: each stops with the loader's report naming the file and the
/// missing-files exit code, before the game is ready.
/// </summary>
public class BadRomSetTests
{
    /// <summary>
    /// The columns are: the game id, the file to damage, whether to halve its size (true) or flip
    /// its CRC (false), and the file to leave out of the second set. The damaged file and the
    /// left-out file can differ because each goes into a separate zip.
    /// </summary>
    [Theory]
    [InlineData("lair", "dl_f2_u2.bin", false, "dl_f2_u2.bin")]
    [InlineData("ace", "sa_a3_u4.bin", true, "sa_a3_u1.bin")]
    [InlineData("cliff", "cliff_u3.bin", true, "cliff_u3.bin")]
    [InlineData("cobra", "Au06", true, "Au06")]
    [InlineData("bega", "An00-3", true, "An00-3")]
    [InlineData("roadblaster", "04-07.bin", true, "04-07.bin")]
    [InlineData("firefox", "136026.209", false, "136026.125")]
    [InlineData("sdq", "sdq-prog.bin", false, "sdq-char.bin")]
    [InlineData("badlands", "badlands.a14", false, "badlands.a14")]
    [InlineData("esh", "j1_rgb.bin", false, "j1_rgb.bin")]
    [InlineData("interstellar", "ROM3.TOP", false, "ROM3.TOP")]
    [InlineData("mach3", "m3target.bin", true, "m3target.bin")]
    public void AWrongOrMissingRomFileStopsWithTheLoadersMessage(string game, string spoilt, bool wrongSize, string left)
    {
        // Any id not listed here falls to the Mach3 definition, so a new row needs its own case
        // added here.
        var def = game switch
        {
            "lair" or "ace" => Boards.Lair.GameProfile.ByName(game)!.Definition,
            "cliff" => Boards.Cliff.CliffGame.Definition,
            "cobra" => Boards.Cobra.CobraGame.Definition,
            "bega" => Boards.Cobra.BegaGame.Definition,
            "roadblaster" => Boards.Cobra.RoadBlasterGame.Definition,
            "firefox" => Boards.Firefox.FirefoxGame.Definition,
            "sdq" => Boards.Sdq.SdqGame.Definition,
            "badlands" => Boards.Badlands.BadlandsGame.Definition,
            "esh" => Boards.Esh.EshGame.Definition,
            "interstellar" => Boards.Interstellar.InterstellarGame.Definition,
            _ => Boards.Mach3.Mach3Game.Definition,
        };
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 4);
        // Each tuple is built from the definition's expected name, size and CRC, so RomMaker
        // produces files that pass the loader unless they are changed below.
        var files = def.Regions.SelectMany(r => r.Files).Select(f => (f.Name, f.ExpectedFileSize, f.Crc)).ToList();
        // First throws if the damaged name is not in the definition, which catches a typo in the
        // data row.
        var (_, size, crc) = files.First(f => f.Name == spoilt);
        // Only the damaged file changes. For example, with an expected size of 0x1000, the file is
        // written at 2048 bytes. In the CRC case, the size is kept and the CRC is XORed with 1, so
        // it differs in its lowest bit only.
        string wrongSet = RomMaker.Build(Path.Combine(dir, "wrong"), game,
            files.Select(f => f.Name != spoilt ? f : wrongSize ? (f.Name, size / 2, crc) : (f.Name, size, crc ^ 1)));
        // This set lacks only the left-out file. Every other file keeps its expected size and CRC.
        string missingSet = RomMaker.Build(Path.Combine(dir, "missing"), game, files.Where(f => f.Name != left));

        var wrong = AceRunner.Run(["rom", game, "--roms", wrongSet, "--framefile", disc.FrameFile], window: true);
        Assert.Equal(ExitCodes.MissingFiles, wrong.ExitCode);
        Assert.Contains($"{game}: FAILED", wrong.Stderr);
        // The expected text is built from the same numbers. For example, a size of 4096 gives
        // "expected 4096 bytes, got 2048". The CRC is formatted as eight lowercase hex digits, so
        // it keeps its leading zeros.
        Assert.Contains(wrongSize
            ? $"size mismatch in '{spoilt}', expected {size} bytes, got {size / 2}"
            : $"CRC mismatch in '{spoilt}', expected {crc:x8}", wrong.Stderr);

        var gone = AceRunner.Run(["rom", game, "--roms", missingSet, "--framefile", disc.FrameFile], window: true);
        Assert.Equal(ExitCodes.MissingFiles, gone.ExitCode);
        Assert.Contains($"'{left}': missing", gone.Stderr);
        // The ready line must be absent from both runs, which shows that the failure stopped
        // startup before the game was ready.
        Assert.DoesNotContain(AppHost.ReadyLine, wrong.Stdout + gone.Stdout);
    }
}
