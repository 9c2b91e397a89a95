using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using RennoRex.Boards.Firefox;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom firefox</c> plays a ROM set this test writes. The 6809 draws a red block
/// on the alpha layer, lets the sound 6502 run and searches the player to disc frame 6 (picture
/// 5); the left coin turns the block green, sends the 6502 a command (a 500 Hz tone on POKEY 0)
/// and searches disc frame 16, then plays. With <c>--wav-out</c> the same program's tone is the file's sound.
/// </summary>
public class FirefoxTests
{
    /// <summary>At 43FC, the reset address: LDS #0800, then on into this at 4400.</summary>
    static readonly byte[] Main =
    [
        0x86, 0xFF, 0xB7, 0x2C, 0x01,       // 4400 LDA #FF ; STA 2C01      alpha colour 1: red,
        0x86, 0x03, 0xB7, 0x2E, 0x01,       // 4405 LDA #03 ; STA 2E01      level 3
        0x8E, 0x16, 0x10, 0xCE, 0x01, 0x01, // 440A LDX #1610 ; LDU #0101   cell row 24, column 16
        0x86, 0x08, 0xC6, 0x08,             // 4410 LDA #8 ; LDB #8         8 rows of 16 cells
        0xEF, 0x81, 0x5A, 0x26, 0xFB,       // 4414 STU ,X++ ; DECB ; BNE 4414
        0x30, 0x88, 0x30, 0x4A, 0x26, 0xF3, // 4419 LEAX 48,X ; DECA ; BNE 4412
        0x7F, 0x42, 0x81,                   // 441F CLR 4281                 the sound CPU runs
        0x8E, 0x45, 0x00, 0xBD, 0x44, 0x80, // 4422 LDX #4500 ; JSR send     search 6
        0xB6, 0x41, 0x01, 0x85, 0x01,       // 4428 LDA 4101 ; BITA #1
        0x26, 0xF9,                         // 442D BNE 4428                 until the left coin
        0x7F, 0x2C, 0x01,                   // 442F CLR 2C01
        0x86, 0xFF, 0xB7, 0x2D, 0x01,       // 4432 LDA #FF ; STA 2D01      colour 1: green
        0x86, 0x01, 0xB7, 0x42, 0x98,       // 4437 LDA #1 ; STA 4298       sound command
        0x8E, 0x45, 0x03, 0xBD, 0x44, 0x80, // 443C LDX #4503 ; JSR send     search 16
        0xBD, 0x44, 0x90, 0xBD, 0x44, 0x90, // 4442 JSR delay ; JSR delay
        0xBD, 0x44, 0x80, 0x20, 0xFE,       // 4448 JSR send ; BRA *         play
    ];

    /// <summary>send: three bytes from X to the player, each latched at 42A0 and handed over by FF at 4287.</summary>
    static readonly byte[] Send =
    [
        0xC6, 0x03, 0xA6, 0x80, 0xB7, 0x42, 0xA0, // 4480 LDB #3 ; LDA ,X+ ; STA 42A0
        0x86, 0xFF, 0xB7, 0x42, 0x87,             // 4487 LDA #FF ; STA 4287
        0x5A, 0x26, 0xF3, 0x39,                   // 448C DECB ; BNE 4482 ; RTS
    ];

    /// <summary>delay: about 0.3 s (65535 x 8 cycles).</summary>
    static readonly byte[] Delay = [0x10, 0x8E, 0xFF, 0xFF, 0x31, 0x3F, 0x26, 0xFC, 0x39];

    /// <summary>The 6502 idles; its command NMI takes the byte and sets POKEY 0 channel 1 to 1.79 MHz / 28 / 64 / 2 = 500 Hz.</summary>
    static readonly byte[] Sound =
    [
        0x4C, 0x00, 0xC0, 0xAD, 0x00, 0x10,       // C000 JMP C000 ; C003 LDA 1000
        0xA9, 0x00, 0x8D, 0x08, 0x20,             // C006 AUDCTL 0
        0xA9, 0x03, 0x8D, 0x0F, 0x20,             // C00B SKCTL 3
        0xA9, 0x3F, 0x8D, 0x00, 0x20,             // C010 AUDF1 3F
        0xA9, 0xAF, 0x8D, 0x01, 0x20, 0x40,       // C015 AUDC1 AF (pure tone, volume 15) ; RTI
    ];

    /// <summary>
    /// The player commands (search 6, search 16, play forward), the reset and 6502 vectors, and
    /// character 1: colour 1 but for its last pixel (a box of one colour would be left out).
    /// </summary>
    static readonly (string Region, int Offset, byte[] Bytes)[] Code =
    [
        ("maincpu", 0x03FC, [0x10, 0xCE, 0x08, 0x00]), ("maincpu", 0x0400, Main),
        ("maincpu", 0x0480, Send), ("maincpu", 0x0490, Delay),
        ("maincpu", 0x0500, [0xF0, 0x00, 0x06, 0xF0, 0x00, 0x16, 0x00, 0xE0, 0x90]), ("maincpu", 0xBFFE, [0x43, 0xFC]),
        ("sound", 0x4000, Sound), ("sound", 0x7FFA, [0x03, 0xC0, 0x00, 0xC0, 0x1A, 0xC0]),
        ("chars", 32, [.. Enumerable.Repeat((byte)0x11, 31), 0x10]),
    ];

    /// <summary>The screenshot's pixel under alpha map pixel (x, y), through the default window (60, 32) 360 x 448.</summary>
    static (int R, int G, int B) Overlay(PngImage png, int x, int y)
    {
        int i = ((y - 32) * png.Height / 448 * png.Width + (x - 60) * png.Width / 360) * 4;
        return (png.Rgba[i], png.Rgba[i + 1], png.Rgba[i + 2]);
    }

    [Fact]
    public void PlaysTheProgramOverTheDiscAndACoinChangesWhatItDoes()
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 90);
        string roms = RomMaker.ForGame(FirefoxGame.Definition, Path.Combine(dir, "roms"), Code);

        var (run, shots, sound) = ShotKit.Play("firefox", roms, disc.FrameFile, dir, "--max-seconds", "6", "--inject",
            "coin@3");
        var files = Directory.GetFiles(shots, "shot_*.png").Order().ToArray();
        Assert.True(files.Length >= 11, run.Stdout);
        // At 2 s: the still of disc frame 6 (picture 5) under the red block.
        var before = PngDecoder.Load(files[3]);
        Assert.Equal(5, ShotKit.Picture(before, disc.Frames));
        Assert.True(ShotKit.Red(Overlay(before, 192, 224)));
        // At 5 and 5.5 s: the block is green and the disc plays on from disc frame 16.
        var late = PngDecoder.Load(files[9]);
        var last = PngDecoder.Load(files[10]);
        int a = ShotKit.Picture(late, disc.Frames), b = ShotKit.Picture(last, disc.Frames);
        Assert.InRange(a, 15, disc.Frames - 1);
        Assert.True(b > a, $"pictures {a} then {b}");
        Assert.True(ShotKit.Green(Overlay(late, 192, 224)));
        // The POKEY tone is heard over the disc's sound after the coin only.
        Assert.True(ShotKit.Tone(sound, 500, ^48000..) > 10 * ShotKit.Tone(sound, 500, 24000..96000));
    }

    /// <summary>--wav-out: no window or disc; the sound is the 6502's POKEY tone, on the left (POKEYs 0-1), from the coin on.</summary>
    [Fact]
    public void WavOutWritesTheSoundOfThePokeyWrites()
    {
        string dir = ShotKit.TempDir();
        string roms = RomMaker.ForGame(FirefoxGame.Definition, Path.Combine(dir, "roms"), Code);
        string wav = Path.Combine(dir, "out.wav");

        var run = AceRunner.Run(["rom", "firefox", "--roms", roms, "--wav-out", wav, "--max-seconds", "2", "--inject", "coin@1",
            "--write-dir", Path.Combine(dir, "saved")]);

        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        var sound = WavReader.ReadStereo(wav, 48000);
        Assert.Equal(2 * 96000, sound.Length);
        double tone = ShotKit.Tone(sound, 500, 60000..96000);
        Assert.True(tone > 100, $"tone {tone}");
        Assert.True(ShotKit.Tone(sound, 500, 0..48000) < tone / 100);
        Assert.All(sound.Where((_, i) => i % 2 == 1), s => Assert.Equal(0, s));
    }

    /// <summary>A board over empty ROMs, for the controls alone.</summary>
    static FirefoxBoard BlankBoard() => FirefoxBoard.CreateSimulated(new FirefoxRoms(new byte[FirefoxGame.MainSize],
        new byte[FirefoxGame.BanksSize], new byte[FirefoxGame.SoundSize], new byte[FirefoxGame.Gfx0Size],
        new byte[FirefoxGame.Gfx1Size], new byte[FirefoxGame.CharSize]));

    /// <summary>A cabinet code of the game's actions (or the key "2" / "3", scancodes 31 / 32) reaches its panel switch: 0x4100 and 0x4101 as read.</summary>
    [Theory]
    [InlineData(4, false, 0x7F, 0x1F)]
    [InlineData(6, false, 0x7F, 0x1F)]
    [InlineData(20, false, 0xBF, 0x1F)]
    [InlineData(31, true, 0xBF, 0x1F)]
    [InlineData(21, false, 0xDF, 0x1F)]
    [InlineData(22, false, 0xEF, 0x1F)]
    [InlineData(9, false, 0xFF, 0x1E)]
    [InlineData(10, false, 0xFF, 0x1D)]
    [InlineData(24, false, 0xFF, 0x1B)]
    [InlineData(32, true, 0xFF, 0x1B)]
    public void ControlsPressThePanelSwitchOfTheirCode(int code, bool key, int buttons, int status)
    {
        var board = BlankBoard();
        var controls = new RennoRex.App.Rom.FirefoxControls(board);

        if (key) Assert.True(controls.Key(code, true));
        else controls.Arcade(code, true);

        Assert.Equal((buttons, status), ((int)board.ReadButtons(), (int)board.ReadStatus()));
    }

    /// <summary>A held direction moves the stick on its own axis, as a held mission preset does.</summary>
    [Fact]
    public void ADirectionMovesTheStickOnItsOwnAxis()
    {
        var board = BlankBoard();
        var controls = new RennoRex.App.Rom.FirefoxControls(board);

        controls.Arcade(3, true);
        Assert.Equal(((byte)0xFF, (byte)0x80), board.Stick);
        controls.Arcade(25, true);
        Assert.Equal(RennoRex.App.Rom.FirefoxControls.MissionStick[0], board.Stick);
    }
}
