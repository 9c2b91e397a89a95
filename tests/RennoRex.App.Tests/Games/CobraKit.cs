using System.Text;
using System.Text.RegularExpressions;
using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using RennoRex.Machine.Roms;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// What the tests of the three games on the Cobra board (cobra, bega, roadblaster) share.
/// The main 6502 draws a Layer B character, a Layer D character beside it (when DIP 1002 bit 0 is
/// low: <c>--lives 5</c> in each game) and a Layer B strip sprite over both, then over the ACIA commands the LDP-1000 to stop at picture 12 and to play, and once
/// that clip is over to search picture 4. A coin makes it send the sound 6502 a command (which sets
/// a 501 Hz tone on the first AY-3-8910) and search picture 20; button 1 takes the sprite away. Only
/// the disc frame numbers differ between the games (each engine maps disc frames to pictures its
/// own way).
/// </summary>
internal static class CobraKit
{
    /// <summary>The pictures the program asks for: played to, searched, searched after the coin.</summary>
    public const int Stop = 12, First = 4, AfterCoin = 20;

    /// <summary>Main 6502 at FF00; the command strings follow at FF93.</summary>
    static readonly byte[] Main =
    [
        0xA2, 0xFF, 0x9A,                   // FF00 LDX #FF ; TXS
        0xA9, 0x03, 0x8D, 0x06, 0x10,       // FF03 LDA #03 ; STA 1006     ACIA master reset
        0xA9, 0x15, 0x8D, 0x06, 0x10,       // FF08 LDA #15 ; STA 1006     8 bits, no IRQ
        0xA9, 0xC0, 0x8D, 0x07, 0x18,       // FF0D LDA #C0 ; STA 1807     pen 7 of palettes 0 and 1
        0x8D, 0x0F, 0x18,                   // FF12 STA 180F
        0xA9, 0x38, 0x8D, 0x27, 0x18,       // FF15 LDA #38 ; STA 1827     pen 7 of palette 4
        0xA9, 0x07, 0x8D, 0x2F, 0x18,       // FF1A LDA #07 ; STA 182F     pen 7 of palette 5 (sprites)
        0xA9, 0x04, 0x8D, 0x8A, 0x29,       // FF1F LDA #04 ; STA 298A     Layer B row 12, column 10: code 4
        0xAD, 0x02, 0x10, 0x4A, 0xB0, 0x08, // FF24 LDA 1002 ; LSR A ; BCS FF32   with DIP 1002 bit 0 low:
        0xA9, 0x04, 0x8D, 0x8B, 0x39,       // FF2A LDA #04 ; STA 398B     Layer D column 11: code 4,
        0x8D, 0x8B, 0x3D,                   // FF2F STA 3D8B               palette 4
        0xA9, 0x01, 0x8D, 0x00, 0x28,       // FF32 LDA #01 ; STA 2800     strip sprite 0 on,
        0x8D, 0x01, 0x28,                   // FF37 STA 2801               code 1,
        0xA9, 0x5C, 0x8D, 0x02, 0x28,       // FF3A LDA #5C ; STA 2802     line 92 (the frame is transposed),
        0xA9, 0x54, 0x8D, 0x03, 0x28,       // FF3F LDA #54 ; STA 2803     column 84
        0xA2, 0x00, 0x20, 0x78, 0xFF,       // FF44 LDX #0 ; JSR sends     stop frame, play
        0x20, 0x87, 0xFF,                   // FF49 JSR receive            the clip is over
        0xA2, 0x09, 0x20, 0x78, 0xFF,       // FF4C LDX #9 ; JSR sends     search
        0xAD, 0x01, 0x10, 0x29, 0x40,       // FF51 LDA 1001 ; AND #40     coin?
        0xF0, 0x11,                         // FF56 BEQ FF69
        0xA9, 0x01, 0x8D, 0x04, 0x10,       // FF58 LDA #1 ; STA 1004      sound command
        0xA2, 0x12, 0x20, 0x78, 0xFF,       // FF5D LDX #18 ; JSR sends    search
        0xAD, 0x01, 0x10, 0x29, 0x40,       // FF62 LDA 1001 ; AND #40
        0xD0, 0xF9,                         // FF67 BNE FF62               until the coin is let go
        0xAD, 0x00, 0x10, 0x29, 0x10,       // FF69 LDA 1000 ; AND #10     button 1 (active low)?
        0xD0, 0xE1,                         // FF6E BNE FF51
        0xA9, 0x00, 0x8D, 0x00, 0x28,       // FF70 LDA #0 ; STA 2800      sprite off
        0x4C, 0x51, 0xFF,                   // FF75 JMP FF51
        0xBD, 0x93, 0xFF, 0xF0, 0x06,       // FF78 sends: LDA FF93,X ; BEQ FF83
        0x20, 0x84, 0xFF, 0xE8, 0xD0, 0xF5, // FF7D JSR send ; INX ; BNE FF78
        0x60,                               // FF83 RTS
        0x8D, 0x07, 0x10,                   // FF84 send: STA 1007
        0xAD, 0x06, 0x10, 0x29, 0x01,       // FF87 receive: LDA 1006 ; AND #1
        0xF0, 0xF9,                         // FF8C BEQ FF87
        0xAD, 0x07, 0x10, 0x60,             // FF8E LDA 1007 ; RTS         the reply
        0x40,                               // FF92 RTI
    ];

    /// <summary>Sound 6502 at E000: waits for a command, then AY 1 registers 0, 1, 7, 8: period 187
    /// (1.5 MHz / 16 / 187 = 501 Hz), tone A alone, full volume.</summary>
    static readonly byte[] Sound =
    [
        0xAD, 0x00, 0xA0, 0xF0, 0xFB,       // E000 LDA A000 ; BEQ E000
        0xA9, 0x00, 0x8D, 0x00, 0x40, 0xA9, 0xBB, 0x8D, 0x00, 0x20, // E005 register 0 = BB
        0xA9, 0x01, 0x8D, 0x00, 0x40, 0xA9, 0x00, 0x8D, 0x00, 0x20, // E00F register 1 = 00
        0xA9, 0x07, 0x8D, 0x00, 0x40, 0xA9, 0x3E, 0x8D, 0x00, 0x20, // E019 register 7 = 3E
        0xA9, 0x08, 0x8D, 0x00, 0x40, 0xA9, 0x0F, 0x8D, 0x00, 0x20, // E023 register 8 = 0F
        0x4C, 0x2D, 0xE0,                   // E02D JMP E02D
        0x40,                               // E030 RTI
    ];

    /// <summary>The set's code: the main program ending at FFFF whatever the ROM's size, its
    /// command strings with the game's disc frames, the sound program, and the graphics: three
    /// planes set in bytes 20-3F, so character 4 and sprite 1 are solid pen 7.</summary>
    static (string Region, int Offset, byte[] Bytes)[] Code(GameDefinition def, int discOffset)
    {
        int top = def.Regions[0].Size - 0x10000;
        byte[] strings = Encoding.ASCII.GetBytes(
            $"D{Stop + discOffset:00000}@@\0VC{First + discOffset:00000}@\0VC{AfterCoin + discOffset:00000}@\0");
        byte[] solid = Enumerable.Repeat((byte)0xFF, 32).ToArray();
        return
        [
            ("maincpu", top + 0xFF00, Main), ("maincpu", top + 0xFF93, strings),
            ("maincpu", top + 0xFFFA, [0x92, 0xFF, 0x00, 0xFF, 0x92, 0xFF]),
            ("soundcpu", 0, Sound), ("soundcpu", 0x1FFA, [0x30, 0xE0, 0x00, 0xE0, 0x30, 0xE0]),
            .. from region in new[] { "gfx0", "gfx1" } from plane in new[] { 0, 0x2000, 0x4000 } select (region, plane + 0x20, solid),
        ];
    }

    /// <summary>
    /// Runs <c>ace rom GAME</c> on the made set and disc and checks the screenshots: the character of
    /// Layer B in <paramref name="b" />, the sprite over it in <paramref name="sprite" />, Layer D over
    /// the sprite in <paramref name="d" />, the searched disc picture around them; after the coin and
    /// button 1 the picture searched then without the sprite; the tone after the coin only. (Pictures
    /// are only checked after searches: a clip's video runs on in wall time while the program runs in
    /// its own, so where it stops depends on the machine's load.)
    /// </summary>
    public static void Plays(string game, GameDefinition def, int discOffset, (int R, int G, int B) b, (int R, int G, int B) sprite, (int R, int G, int B) d)
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 24, toneHz: 1500, seconds: 1);
        string roms = RomMaker.ForGame(def, Path.Combine(dir, "roms"), Code(def, discOffset));

        var (run, shots, sound) = ShotKit.Play(game, roms, disc.FrameFile, dir, "--lives", "5", "--max-seconds", "8",
            "--inject", "coin@5,lctrl@5.5");
        Assert.Contains($"clip finished at stop frame {Stop + discOffset}", run.Stdout);
        // The log names each shot as it is taken (late, on a loaded machine): the last before the
        // coin shows picture 4 under both characters and the sprite.
        var taken = Regex.Matches(run.Stdout, @"screenshot (shot_\S+\.png)");
        int coin = run.Stdout.IndexOf("inject: key", StringComparison.Ordinal);
        var before = PngDecoder.Load(Path.Combine(shots, taken.Last(m => m.Index < coin).Groups[1].Value));
        Assert.Equal(First, ShotKit.Picture(before, disc.Frames));
        Assert.Equal(b, ShotKit.Overlay(before, 81, 91));
        Assert.Equal(sprite, ShotKit.Overlay(before, 85, 92));
        Assert.Equal(d, ShotKit.Overlay(before, 91, 91));
        Assert.Equal(sprite, ShotKit.Overlay(before, 97, 97));
        // The last: picture 20, searched after the coin; button 1 took the sprite away.
        var after = PngDecoder.Load(Path.Combine(shots, taken[^1].Groups[1].Value));
        Assert.Equal(AfterCoin, ShotKit.Picture(after, disc.Frames));
        Assert.Equal(b, ShotKit.Overlay(after, 85, 92));
        Assert.Equal(d, ShotKit.Overlay(after, 91, 91));
        Assert.NotEqual(sprite, ShotKit.Overlay(after, 97, 97));
        // The sound 6502's tone only after the coin.
        Assert.True(ShotKit.Tone(sound, 501, ^48000..) > 10 * ShotKit.Tone(sound, 501, 24000..144000));
    }
}
