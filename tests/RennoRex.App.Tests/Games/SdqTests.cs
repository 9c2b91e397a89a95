using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using RennoRex.Boards.Sdq;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom sdq</c> plays a ROM set this test writes. The Z80 draws a red block of
/// characters and searches the player to disc frame 3605 (picture 5); the coin turns the block
/// green, starts a 500 Hz tone on the SN76489 and searches disc frame 3615, then plays.
/// </summary>
public class SdqTests
{
    /// <summary>DI ; LD SP,4800 ; IM 1 ; EI ; JP 0100.</summary>
    static readonly byte[] Boot = [0xF3, 0x31, 0x00, 0x48, 0xED, 0x56, 0xFB, 0xC3, 0x00, 0x01];

    /// <summary>The field IRQ: PUSH AF ; LD A,40 ; OUT (4),A (acknowledge) ; POP AF ; EI ; RETI.</summary>
    static readonly byte[] Field = [0xF5, 0x3E, 0x40, 0xD3, 0x04, 0xF1, 0xFB, 0xED, 0x4D];

    /// <summary>send: the bytes from HL up to a 0 to the player port, one every two fields.</summary>
    static readonly byte[] Send =
    [
        0x7E, 0xB7, 0xC8, 0xD3, 0x00,       // 60 LD A,(HL) ; OR A ; RET Z ; OUT (0),A
        0x76, 0x76, 0x23, 0x18, 0xF6,       // 65 HALT ; HALT ; INC HL ; JR 60
    ];

    /// <summary>block: character A in 4 rows of 16 cells from map row 16, column 8 (screen row 14).</summary>
    static readonly byte[] Block =
    [
        0x21, 0x08, 0x5E, 0x0E, 0x04,       // 80 LD HL,5E08 ; LD C,4
        0x06, 0x10, 0x77, 0x23, 0x10, 0xFC, // 85 LD B,16 ; LD (HL),A ; INC HL ; DJNZ 87
        0x11, 0x10, 0x00, 0x19,             // 8B LD DE,16 ; ADD HL,DE
        0x0D, 0x20, 0xF3, 0xC9,             // 8F DEC C ; JR NZ,85 ; RET
    ];

    static readonly byte[] Main =
    [
        0x3E, 0x01, 0xCD, 0x80, 0x00,       // 100 LD A,1 ; CALL block         red
        0x21, 0xC0, 0x01, 0xCD, 0x60, 0x00, // 105 LD HL,01C0 ; CALL send      3605, search
        0xDB, 0x04, 0xE6, 0x04, 0x20, 0xFA, // 10B IN A,(4) ; AND 4 ; JR NZ,10B   until coin 1
        0x3E, 0x02, 0xCD, 0x80, 0x00,       // 111 LD A,2 ; CALL block         green
        0x3E, 0x8C, 0xD3, 0x08,             // 116 tone 0: period 0x09C (2.5 MHz / 32 / 156 = 500 Hz)
        0x3E, 0x09, 0xD3, 0x08,             // 11A
        0x3E, 0x90, 0xD3, 0x08,             // 11E volume 0: loudest
        0x21, 0xD0, 0x01, 0xCD, 0x60, 0x00, // 122 LD HL,01D0 ; CALL send      3615, search
        0xDB, 0x00, 0xFE, 0x50, 0x28, 0xFA, // 128 IN A,(0) ; CP 50 ; JR Z,128  while searching
        0x3E, 0xFD, 0xD3, 0x00, 0x18, 0xFE, // 12E LD A,FD ; OUT (0),A ; JR $  play
    ];

    /// <summary>Character 1 all colour 1, character 2 all colour 2; the PROM makes 1 red and 2 green.</summary>
    static readonly (string Region, int Offset, byte[] Bytes)[] Code =
    [
        ("maincpu", 0, Boot), ("maincpu", 0x38, Field), ("maincpu", 0x60, Send), ("maincpu", 0x80, Block),
        ("maincpu", 0x100, Main), ("maincpu", 0x1C0, [0x4F, 0x6F, 0x3F, 0xAF, 0xF7, 0]),
        ("maincpu", 0x1D0, [0x4F, 0x6F, 0x0F, 0xAF, 0xF7, 0]),
        ("chars", 32, Enumerable.Repeat((byte)0x11, 32).ToArray()),
        ("chars", 64, Enumerable.Repeat((byte)0x22, 32).ToArray()),
        ("palette", 1, [0xE0, 0x1C]),
    ];

    /// <summary>The screenshot's pixel under the overlay's pixel (x, y) of the 256x224 screen.</summary>
    static (int R, int G, int B) Overlay(PngImage png, int x, int y)
    {
        int i = (y * png.Height / 224 * png.Width + x * png.Width / 256) * 4;
        return (png.Rgba[i], png.Rgba[i + 1], png.Rgba[i + 2]);
    }

    [Fact]
    public void PlaysTheProgramOverTheDiscAndACoinChangesWhatItDoes()
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 90);
        string roms = RomMaker.ForGame(SdqGame.Definition, Path.Combine(dir, "roms"), Code);

        var (run, shots, sound) = ShotKit.Play("sdq", roms, disc.FrameFile, dir, "--max-seconds", "6", "--inject",
            "coin@3");
        var files = Directory.GetFiles(shots, "shot_*.png").Order().ToArray();
        Assert.True(files.Length >= 11, run.Stdout);
        // At 2 s: the still of disc frame 3605 (picture 5) under the red block.
        var before = PngDecoder.Load(files[3]);
        Assert.Equal(5, ShotKit.Picture(before, disc.Frames));
        Assert.True(ShotKit.Red(Overlay(before, 128, 128)));
        // At 5 and 5.5 s: the block is green and the disc plays on from disc frame 3615.
        var late = PngDecoder.Load(files[9]);
        var last = PngDecoder.Load(files[10]);
        int a = ShotKit.Picture(late, disc.Frames), b = ShotKit.Picture(last, disc.Frames);
        Assert.InRange(a, 15, disc.Frames - 1);
        Assert.True(b > a, $"pictures {a} then {b}");
        Assert.True(ShotKit.Green(Overlay(late, 128, 128)));
        // The 500 Hz tone is heard after the coin only.
        Assert.True(ShotKit.Tone(sound, 500, ^48000..) > 10 * ShotKit.Tone(sound, 500, 24000..96000));
    }
}
