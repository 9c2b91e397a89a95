using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using RennoRex.Boards.Lair;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom lair</c> and <c>ace rom ace</c> play a ROM set this test writes. The Z80
/// lights player 2's first LED digit, searches the player to a frame and plays; when the input
/// the test injects reads low it lights player 1's first digit instead, searches to a later frame,
/// plays, and sets a 500 Hz tone on the AY-3-8910.
/// </summary>
public class LairTests
{
    static readonly byte[] Program =
    [
        0x31, 0x00, 0xA8,                   // 00 LD SP,A800
        0x21, 0x00, 0x01, 0x11, 0x30, 0xE0, // 03 LD HL,0100 ; LD DE,E030
        0x01, 0x10, 0x00, 0xED, 0xB0,       // 09 LD BC,16 ; LDIR               LED table 1
        0x21, 0x40, 0x00, 0x06, 0x05,       // 0E LD HL,0040 ; LD B,5
        0xCD, 0x60, 0x00,                   // 13 CALL 60                       first frame, play
        0x3A, 0x00, 0x00, 0xE6, 0x00,       // 16 LD A,(input) ; AND mask       (set per game)
        0x20, 0xF9,                         // 1B JR NZ,16                      until the input reads low
        0x21, 0x10, 0x01, 0x11, 0x30, 0xE0, // 1D LD HL,0110 ; LD DE,E030
        0x01, 0x10, 0x00, 0xED, 0xB0,       // 23 LD BC,16 ; LDIR               LED table 2
        0x21, 0x48, 0x00, 0x06, 0x05,       // 28 LD HL,0048 ; LD B,5
        0xCD, 0x60, 0x00,                   // 2D CALL 60                       second frame, play
        0x21, 0x50, 0x00, 0x06, 0x04,       // 30 LD HL,0050 ; LD B,4
        0xCD, 0x80, 0x00,                   // 35 CALL 80                       the tone
        0x18, 0xFE,                         // 38 JR $
    ];

    /// <summary>At 60: B bytes from HL to the player, each written to E020 and latched by control bit 5 going low at E008.</summary>
    static readonly byte[] Send =
    [
        0x7E, 0x32, 0x20, 0xE0,             // 60 LD A,(HL) ; LD (E020),A
        0x3E, 0x10, 0x32, 0x08, 0xE0,       // 64 LD A,10 ; LD (E008),A
        0x3E, 0x30, 0x32, 0x08, 0xE0,       // 69 LD A,30 ; LD (E008),A
        0x23, 0x10, 0xEF, 0xC9,             // 6E INC HL ; DJNZ 60 ; RET
    ];

    /// <summary>At 80: B register/value pairs from HL to the AY-3-8910 (select E010, data E000).</summary>
    static readonly byte[] Psg =
    [
        0x7E, 0x32, 0x10, 0xE0, 0x23,       // 80 LD A,(HL) ; LD (E010),A ; INC HL
        0x7E, 0x32, 0x00, 0xE0, 0x23,       // 85 LD A,(HL) ; LD (E000),A ; INC HL
        0x10, 0xF4, 0xC9,                   // 8A DJNZ 80 ; RET
    ];

    /// <summary>Tone A period 250 (2 MHz / 16 / 250 = 500 Hz), tone A alone, full volume.</summary>
    static readonly byte[] Tone = [0x00, 0xFA, 0x01, 0x00, 0x07, 0x3E, 0x08, 0x0F];

    /// <summary>Sixteen LED nibbles, blank (15) but for an 8 in <paramref name="digit" />.</summary>
    static byte[] Led(int digit) => [.. Enumerable.Range(0, 16).Select(i => (byte)(i == digit ? 8 : 15))];

    /// <summary>Three digits, Enter, Play.</summary>
    static byte[] Search(int frame) => [.. $"{frame:000}".Select(c => LdpCodes.DigitBytes[c - '0']), LdpCodes.Enter, LdpCodes.Play];

    /// <summary>
    /// The ROM set of <paramref name="profile" />: the program waiting on the input at <paramref name="input" /> (active-low
    /// <paramref name="mask" />). Disc frames are the made disc's pictures plus <paramref name="offset" />, by default the game's
    /// file offset (151 Lair, 2 Ace).
    /// </summary>
    static string RomSet(GameProfile profile, string dir, ushort input, byte mask, int? offset = null,
        params (string Region, int Offset, byte[] Bytes)[] more)
    {
        byte[] program = [.. Program];
        (program[0x17], program[0x18], program[0x1A]) = ((byte)input, (byte)(input >> 8), mask);
        int first = offset ?? profile.SdFileOffset;
        return RomMaker.ForGame(profile.Definition, dir,
        [
            ("maincpu", 0, program), ("maincpu", 0x40, Search(first + 5)), ("maincpu", 0x48, Search(first + 70)),
            ("maincpu", 0x50, Tone), ("maincpu", 0x60, Send), ("maincpu", 0x80, Psg),
            ("maincpu", 0x100, Led(0)), ("maincpu", 0x110, Led(8)), .. more,
        ]);
    }

    /// <summary>
    /// Lair waits for coin 1 (C010 bit 2, key 5) with the LEDs in the side pillars; Ace for its
    /// first skill button (C008 bit 5, key 7, GameActions code 20) with the LEDs over the picture.
    /// </summary>
    [Theory]
    [InlineData("lair", 0xC010, 0x04, "coin", "auto")]
    [InlineData("ace", 0xC008, 0x20, "7", "over")]
    public void PlaysTheProgramsFramesWithItsLedsAndAnInputChangesWhatItDoes(string game, int input, int mask, string key, string hud)
    {
        var profile = GameProfile.ByName(game)!;
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 120, seconds: 4);
        string roms = RomSet(profile, Path.Combine(dir, "roms"), (ushort)input, (byte)mask);

        var (run, shots, sound) = ShotKit.Play(game, roms, disc.FrameFile, dir, "--no-step-calibration",
            "--max-seconds", "4", "--inject", $"{key}@1.5", "--hud", hud);
        var taken = ShotKit.Shots(shots);
        // At about 1 s: the disc plays on from picture 5; player 2's digit (right) is lit, player 1's not.
        var before = taken.First(t => t.Seconds > 0.8 && t.Seconds < 1.4).Png;
        Assert.InRange(Picture(before, disc.Frames), 6, 69);
        Assert.True(LitLed(before, right: true) > 10 && LitLed(before, right: false) == 0, run.Stdout);
        // From 3 s: after the input the disc went on to picture 70 and plays; the digits swapped.
        var after = taken.First(t => t.Seconds > 2.9).Png;
        Assert.InRange(Picture(after, disc.Frames), 71, disc.Frames - 1);
        Assert.True(LitLed(after, right: false) > 10 && LitLed(after, right: true) == 0, run.Stdout);
        // The pillars make the shot the window's size; over the picture it keeps the video's height.
        Assert.Equal(hud == "auto" ? 720 : DiscMaker.Height, after.Height);
        // The AY-3-8910's 500 Hz tone is heard after the input only.
        Assert.True(ShotKit.Tone(sound, 500, ^48000..) > 10 * ShotKit.Tone(sound, 500, 12000..60000));
    }

    /// <summary>The pause key (P, code 19) and then the pause menu (F10) each hold the disc picture until pressed again.</summary>
    [Fact]
    public void ThePauseKeyAndThePauseMenuHoldTheGame()
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 120, seconds: 4);
        string roms = RomSet(GameProfile.Lair, Path.Combine(dir, "roms"), 0xC010, 0x04);
        string shots = Path.Combine(dir, "shots");

        var run = AceRunner.Run(["rom", "lair", "--roms", roms, "--framefile", disc.FrameFile, "--no-step-calibration",
            "--max-seconds", "4.8", "--inject", "p@1.2,p@2.4,menu@2.6,menu@4", "--screenshot-dir", shots, "--screenshot-every", "0.25",
            "--write-dir", Path.Combine(dir, "saved")], window: true);

        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        Assert.Contains("] paused\n", run.Stdout.ReplaceLineEndings("\n"));
        Assert.Contains("paused (menu)", run.Stdout);
        var taken = ShotKit.Shots(shots).Select(t => (At: t.Seconds, Picture: Picture(t.Png, disc.Frames))).ToList();
        int[] Between(double from, double to) => [.. taken.Where(t => t.At > from && t.At < to).Select(t => t.Picture)];
        int paused = Assert.Single(Between(1.35, 2.25).Distinct());
        int menu = Assert.Single(Between(2.75, 3.85).Distinct());
        Assert.True(paused < menu && menu < Between(4.15, 5).Max(), string.Join(", ", taken));
        Assert.NotEmpty(Directory.GetFiles(shots, "menu_*.png"));
    }

    /// <summary>
    /// Lair's step table (level pointers at 2108) with one step: no move entries, length 30, at disc
    /// frame 1000; with --frame-offset 990 it starts at picture 10 of the made disc.
    /// </summary>
    [Fact]
    public void TheStepTimingTableIsMadeOnceBeforeTheGameAndThenLoaded()
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 90, seconds: 3);
        string roms = RomSet(GameProfile.Lair, Path.Combine(dir, "roms"), 0xC010, 0x04, 990,
            ("maincpu", 0x2108, [0x0A, 0x21, 0x00, 0x22]), ("maincpu", 0x2200, [0x00, 0x00, 30, 0x00, 0x00, 0xE8, 0x03]));
        string saved = Path.Combine(dir, "saved");
        string[] args = ["rom", "lair", "--roms", roms, "--framefile", disc.FrameFile, "--frame-offset", "990",
            "--max-seconds", "1.5", "--write-dir", saved];

        var first = AceRunner.Run(args, window: true);
        Assert.True(first.ExitCode == 0, first.Stdout + first.Stderr);
        Assert.Contains("WARNING: no step timing table for this disc yet", first.Stdout);
        Assert.Contains("step timing table ready: 1 steps", first.Stdout);
        Assert.Contains(AppHost.ReadyLine, first.Stdout);
        string table = Assert.Single(Directory.GetFiles(Path.Combine(saved, "step-calibration")));
        Assert.StartsWith("1000,30,0,0,0,", File.ReadAllLines(table)[2]);

        var second = AceRunner.Run(args, window: true);
        Assert.True(second.ExitCode == 0, second.Stdout + second.Stderr);
        Assert.Contains($"step timing table: 1 steps ({Path.GetFileName(table)})", second.Stdout);
        Assert.DoesNotContain("no step timing table", second.Stdout);
    }

    /// <summary>
    /// Which of the made disc's pictures the shot shows, read at the middle of the picture's
    /// bottom edge (where neither the square, the LED strip nor a pillar lies); -1 for none.
    /// </summary>
    internal static int Picture(PngImage png, int frames) => ShotKit.Picture(png, frames, png.Width / 2, png.Height - 3);

    /// <summary>Lit LED segment pixels (the strip's and pillars' orange-red) in the shot's right or left half.</summary>
    static int LitLed(PngImage png, bool right)
    {
        int count = 0;
        for (int y = 0; y < png.Height; y++)
            for (int x = right ? png.Width / 2 : 0; x < (right ? png.Width : png.Width / 2); x++)
            {
                int i = (y * png.Width + x) * 4;
                if (png.Rgba[i] > 200 && png.Rgba[i + 1] < 100 && png.Rgba[i + 2] < 100) count++;
            }
        return count;
    }
}
