using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using RennoRex.Boards.Interstellar;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom interstellar</c> plays a ROM set this test writes. The game Z80 draws a
/// block of tiles in the colour set its DIP switches choose and has the controller Z80 search the
/// player to disc frame 6; the coin's NMI makes it move the block, send the sound Z80 a command
/// (a 500 Hz tone on the first SN76489) and search disc frame 16 and play.
/// </summary>
public class InterstellarTests
{
    /// <summary>Game Z80 at 0: LD SP,AFE0 ; JP 006F.</summary>
    static readonly byte[] GameBoot = [0x31, 0xE0, 0xAF, 0xC3, 0x6F, 0x00];

    /// <summary>Game Z80 NMI, the coin: PUSH AF ; LD A,1 ; LD (A000),A ; POP AF ; RETN.</summary>
    static readonly byte[] GameCoin = [0xF5, 0x3E, 0x01, 0x32, 0x00, 0xA0, 0xF1, 0xED, 0x45];

    static readonly byte[] GameMain =
    [
        0x01, 0x00, 0x10,                   // 6F LD BC,1000     about 35 ms: the controller has its stack by then
        0x0B, 0x78, 0xB1, 0x20, 0xFB,       // 72 DEC BC ; LD A,B ; OR C ; JR NZ,72
        0xDB, 0x02, 0xE6, 0x30, 0xFE, 0x30, // 77 IN A,(2) ; AND 30 ; CP 30    DSW1 bits 4-5: 10 flights?
        0x3E, 0x00, 0x20, 0x01, 0x3C,       // 7D LD A,0 ; JR NZ,82 ; INC A     then colour set 1
        0x32, 0x01, 0xA0,                   // 82 LD (A001),A
        0x21, 0x94, 0xAA, 0x3E, 0x05,       // 85 LD HL,AA94 ; LD A,5          row 20, column 20: tile 5
        0xCD, 0xC6, 0x00,                   // 8A CALL block
        0x3E, 0x6F, 0xCD, 0xE2, 0x00,       // 8D LD A,6F ; CALL send          digit 6
        0x3E, 0xF7, 0xCD, 0xE2, 0x00,       // 92 LD A,F7 ; CALL send          search
        0x3A, 0x00, 0xA0, 0xB7, 0x28, 0xFA, // 97 LD A,(A000) ; OR A ; JR Z,97 until a coin
        0x21, 0x94, 0xAA, 0xAF,             // 9D LD HL,AA94 ; XOR A
        0xCD, 0xC6, 0x00,                   // A1 CALL block                   blank tile 0 over it
        0x21, 0x42, 0xA8, 0x3E, 0x06,       // A4 LD HL,A842 ; LD A,6          row 2, column 2: tile 6
        0xCD, 0xC6, 0x00,                   // A9 CALL block
        0x3E, 0x01, 0xD3, 0x00,             // AC LD A,1 ; OUT (0),A           sound command
        0x3E, 0x0F, 0xCD, 0xE2, 0x00,       // B0 digit 1
        0x3E, 0x6F, 0xCD, 0xE2, 0x00,       // B5 digit 6
        0x3E, 0xF7, 0xCD, 0xE2, 0x00,       // BA search
        0x3E, 0xFD, 0xCD, 0xE2, 0x00,       // BF play
        0x18, 0xFE,                         // C4 JR $
        // block: tile A in 8 rows of 10 cells from HL; the colour set (A001) into each attribute (+400)
        0x0E, 0x08, 0x06, 0x0A, 0xE5,       // C6 LD C,8 ; C8 LD B,10 ; PUSH HL
        0x77, 0xCB, 0xD4, 0x5F,             // CB LD (HL),A ; SET 2,H ; LD E,A
        0x3A, 0x01, 0xA0, 0x77,             // CF LD A,(A001) ; LD (HL),A
        0x7B, 0xCB, 0x94, 0x23, 0x10, 0xF2, // D3 LD A,E ; RES 2,H ; INC HL ; DJNZ CB
        0xE1, 0x11, 0x20, 0x00, 0x19,       // D9 POP HL ; LD DE,32 ; ADD HL,DE
        0x0D, 0x20, 0xE7, 0xC9,             // DE DEC C ; JR NZ,C8 ; RET
        // send: A into the mailbox, then wait for the controller's echo
        0xD3, 0x05, 0x47,                   // E2 OUT (5),A ; LD B,A
        0xDB, 0x05, 0xB8, 0x20, 0xFB, 0xC9, // E5 IN A,(5) ; CP B ; JR NZ,E5 ; RET
    ];

    /// <summary>Controller Z80: LD SP,2000 ; JR $, and its mailbox NMI passes the byte to the player and echoes it.</summary>
    static readonly byte[] Controller = [0x31, 0x00, 0x20, 0x18, 0xFE];
    static readonly byte[] ControllerMail = [0xDB, 0x01, 0xD3, 0x00, 0xD3, 0x01, 0xED, 0x45]; // 66 IN A,(1) ; OUT (0),A ; OUT (1),A ; RETN

    /// <summary>
    /// Sound Z80: LD SP,4800 ; JR $. Its command NMI sets channel 0 of the first SN76489 to period
    /// 0xC0 (3.072 MHz / 32 / 192 = 500 Hz) at full volume: 80 0C 90, written bit-reversed as the
    /// board wires the data bus.
    /// </summary>
    static readonly byte[] Sound = [0x31, 0x00, 0x48, 0x18, 0xFE];
    static readonly byte[] SoundCommand =
    [
        0xF5, 0x3E, 0x01, 0xD3, 0x01,       // 66 PUSH AF ; LD A,01 ; OUT (1),A
        0x3E, 0x30, 0xD3, 0x01,             //    LD A,30 ; OUT (1),A
        0x3E, 0x09, 0xD3, 0x01,             //    LD A,09 ; OUT (1),A
        0xF1, 0xED, 0x45,                   //    POP AF ; RETN
    ];

    /// <summary>
    /// Tile 5 is solid pixel 1 (plane 0), tile 6 solid pixel 2 (plane 1), clear of tiles 0-3 that
    /// the cleared sprite RAM shows; the PROMs make colour 9 (set 1, pixel 1) blue and colour 10
    /// yellow. Set 0 stays black.
    /// </summary>
    static readonly (string Region, int Offset, byte[] Bytes)[] Code =
    [
        ("maincpu", 0, GameBoot), ("maincpu", 0x66, GameCoin), ("maincpu", 0x6F, GameMain),
        ("controller", 0, Controller), ("controller", 0x66, ControllerMail),
        ("sound", 0, Sound), ("sound", 0x66, SoundCommand),
        ("tiles", 5 * 8, Enumerable.Repeat((byte)0xFF, 8).ToArray()),
        ("tiles", 0x2000 + 6 * 8, Enumerable.Repeat((byte)0xFF, 8).ToArray()),
        ("proms", 0x000 + 10, [0x0F]), ("proms", 0x100 + 10, [0x0F]), ("proms", 0x200 + 9, [0x0F]),
    ];

    [Fact]
    public void PlaysTheProgramOverTheDiscAndACoinChangesWhatItDoes()
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 90, toneHz: 1500, seconds: 3);
        string roms = RomMaker.ForGame(InterstellarGame.Definition, Path.Combine(dir, "roms"), Code);

        var (run, shotDir, sound) = ShotKit.Play("interstellar", roms, disc.FrameFile, dir, "--max-seconds", "7",
            "--inject", "coin@4", "--lives", "10");
        var shots = ShotKit.Shots(shotDir);
        // Before the coin: the still of disc frame 6 (picture 5, the file being disc frame - 1)
        // under the block at row 20, column 20, blue because --lives 10 chose colour set 1.
        var before = shots.Where(s => s.Seconds < 3.9).Select(s => s.Png).ToArray();
        Assert.Contains(before, png => ShotKit.Picture(png, disc.Frames) == 5 && ShotKit.Blue(ShotKit.Overlay(png, 200, 192)));
        Assert.DoesNotContain(before, png => ShotKit.Yellow(ShotKit.Overlay(png, 56, 48)));
        // The last two: the coin moved the block to row 2 and the disc plays on from disc frame 16.
        var (late, last) = (shots[^2].Png, shots[^1].Png);
        int a = ShotKit.Picture(late, disc.Frames), b = ShotKit.Picture(last, disc.Frames);
        Assert.InRange(a, 16, disc.Frames - 1);
        Assert.True(b > a, $"pictures {a} then {b}");
        Assert.True(ShotKit.Yellow(ShotKit.Overlay(late, 56, 48)));
        Assert.False(ShotKit.Blue(ShotKit.Overlay(late, 200, 192)));
        // The sound Z80's 500 Hz tone is heard after the coin only.
        Assert.True(ShotKit.Tone(sound, 500, ^48000..) > 10 * ShotKit.Tone(sound, 500, 24000..96000));
    }
}
