using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using RennoRex.Boards.Cliff;
using RennoRex.Laserdisc;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom cliff</c> plays a ROM set this test writes. The Z80 puts a dark blue block on
/// the TMS9918 over the disc picture (colour 0 lets the video through), sends the player Search,
/// the frame's digits, Search as pulse frames on the burst gate, waits for the frame code and sends
/// Play; when coin 1 (switch row 5 bit 0) reads low it turns the block red, switches the 1000 Hz
/// beep on, plays from a later frame and writes a high-score table into its RAM.
/// </summary>
public class CliffTests
{
    static readonly byte[] Program =
    [
        0x31, 0x00, 0xF0,                   // 00 LD SP,F000
        0x21, 0x00, 0x02, 0x01, 0x54, 0x10, // 03 LD HL,0200 ; LD BC,1054
        0xED, 0xB3,                         // 09 OTIR                         the eight VDP registers
        0x11, 0x08, 0x08, 0x21, 0x10, 0x02, // 0B LD DE,0808 ; LD HL,0210      pattern 1: solid
        0x06, 0x08, 0xCD, 0x80, 0x00,       // 11 LD B,8 ; CALL 80
        0x11, 0x00, 0x10, 0x21, 0x18, 0x02, // 16 LD DE,1000 ; LD HL,0218      no sprites (D0)
        0x06, 0x01, 0xCD, 0x80, 0x00,       // 1C LD B,1 ; CALL 80
        0x11, 0x00, 0x20, 0x21, 0x19, 0x02, // 21 LD DE,2000 ; LD HL,0219      characters 0-7: blue on colour 0
        0x06, 0x01, 0xCD, 0x80, 0x00,       // 27 LD B,1 ; CALL 80
        0x11, 0x84, 0x00, 0x3E, 0x04,       // 2C LD DE,0084 ; LD A,4          rows 4-7, columns 4-7: character 1
        0xF5, 0xD5, 0x21, 0x1B, 0x02,       // 31 PUSH AF ; PUSH DE ; LD HL,021B
        0x06, 0x04, 0xCD, 0x80, 0x00,       // 36 LD B,4 ; CALL 80
        0xD1, 0x21, 0x20, 0x00, 0x19, 0xEB, // 3B POP DE ; LD HL,0020 ; ADD HL,DE ; EX DE,HL
        0xF1, 0x3D, 0x20, 0xEC,             // 41 POP AF ; DEC A ; JR NZ,31
        0x21, 0x00, 0x03, 0xCD, 0x90, 0x00, // 45 LD HL,0300 ; CALL 90         first frame, play
        0x3E, 0x05, 0xD3, 0x60,             // 4B LD A,5 ; OUT (60),A          switch row 5
        0xDB, 0x62, 0xE6, 0x01, 0x20, 0xFA, // 4F IN A,(62) ; AND 1 ; JR NZ,4F until coin 1
        0x11, 0x00, 0x20, 0x21, 0x1A, 0x02, // 55 LD DE,2000 ; LD HL,021A      characters 0-7: red
        0x06, 0x01, 0xCD, 0x80, 0x00,       // 5B LD B,1 ; CALL 80
        0x3E, 0x01, 0xD3, 0x46,             // 60 LD A,1 ; OUT (46),A          beep on
        0x21, 0x00, 0x04, 0xCD, 0x90, 0x00, // 64 LD HL,0400 ; CALL 90         second frame, play
        0x21, 0x00, 0x05, 0x11, 0x50, 0xE0, // 6A LD HL,0500 ; LD DE,E050
        0x01, 0x50, 0x00, 0xED, 0xB0,       // 70 LD BC,80 ; LDIR              the high-score table
        0x18, 0xFE,                         // 75 JR $
    ];

    /// <summary>
    /// At 80: B bytes from HL into VRAM at DE. At 90: the pulse frames at HL, the frame code
    /// awaited (port 52 reads FF while searching), the next pulse frames. At A0: a burst on the
    /// gate (port 66), then a count-down of the next table word (26 cycles a turn) until a zero word.
    /// </summary>
    static readonly byte[] Routines =
    [
        0x7B, 0xD3, 0x54, 0x7A, 0xF6, 0x40, // 80 LD A,E ; OUT (54),A ; LD A,D ; OR 40
        0xD3, 0x54, 0x0E, 0x44, 0xED, 0xB3, // 86 OUT (54),A ; LD C,44 ; OTIR
        0xC9, 0, 0, 0,                      // 8C RET
        0xCD, 0xA0, 0x00,                   // 90 CALL A0
        0xDB, 0x52, 0x3C, 0x28, 0xFB,       // 93 IN A,(52) ; INC A ; JR Z,93
        0xCD, 0xA0, 0x00, 0xC9, 0, 0, 0, 0, // 98 CALL A0 ; RET
        0x3E, 0x01, 0xD3, 0x66, 0xAF, 0xD3, 0x66, // A0 LD A,1 ; OUT (66),A ; XOR A ; OUT (66),A
        0x4E, 0x23, 0x46, 0x23,             // A7 LD C,(HL) ; INC HL ; LD B,(HL) ; INC HL
        0x78, 0xB1, 0xC8,                   // AB LD A,B ; OR C ; RET Z
        0x0B, 0x78, 0xB1, 0x20, 0xFB,       // AE DEC BC ; LD A,B ; OR C ; JR NZ,AE
        0x18, 0xEB,                         // B3 JR A0
    ];

    /// <summary>
    /// At 200: the registers (graphics I with external video, display on, names 0000, colours 2000,
    /// patterns 0800, sprites 1000, backdrop colour 0), then the bytes the program copies to VRAM.
    /// </summary>
    static readonly byte[] Data =
    [
        0x01, 0x80, 0xC0, 0x81, 0x00, 0x82, 0x80, 0x83, 0x01, 0x84, 0x20, 0x85, 0x00, 0x86, 0x00, 0x87,
        0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xD0, 0x40, 0x80, 0x01, 0x01, 0x01, 0x01,
    ];

    /// <summary>
    /// The gaps of the pulse frames for the player codes, one group, ended by a zero word: each
    /// frame is 0,0,1, the code least significant bit first, 0,0; a 0 takes about 4,000 cycles
    /// (1 ms at 4 MHz), a 1 about 8,000.
    /// </summary>
    static byte[] Pulses(params int[] codes)
    {
        var symbols = codes.SelectMany((code, i) => (i == 0 ? new int[0] : [0])
            .Concat([0, 0, 1]).Concat(Enumerable.Range(0, 5).Select(b => code >> b & 1)).Concat([0, 0]));
        return [.. symbols.SelectMany(s => BitConverter.GetBytes((ushort)(s == 0 ? 150 : 305))), 0, 0];
    }

    /// <summary>Search, the digits of <paramref name="frame" />, Search; then Play.</summary>
    static byte[] Search(int frame) =>
    [
        .. Pulses([CliffLaserdiscPlayer.CodeSearch, .. frame.ToString().Select(c => CliffLaserdiscPlayer.CodeDigit0 + c - '0'),
            CliffLaserdiscPlayer.CodeSearch]),
        .. Pulses(CliffLaserdiscPlayer.CodePlay),
    ];

    /// <summary>Ten valid records (a printable name, four BCD bytes, a byte that makes the sum end in FF) of <paramref name="score" />.</summary>
    static byte[] Scores(byte score) =>
    [
        .. Enumerable.Range(0, 10).SelectMany(i =>
        {
            byte[] record = [(byte)'E', (byte)'N', (byte)('A' + i), 0x00, score, (byte)i, 0x00, 0];
            record[7] = (byte)(0xFF - record.Take(7).Sum(b => b));
            return record;
        }),
    ];

    /// <summary>The program searching disc frames 14 and 79.</summary>
    static string RomSet(string dir) => RomMaker.ForGame(CliffGame.Definition, dir,
    [
        ("maincpu", 0, Program), ("maincpu", 0x80, Routines), ("maincpu", 0x200, Data),
        ("maincpu", 0x300, Search(14)), ("maincpu", 0x400, Search(79)), ("maincpu", 0x500, Scores(0x42)),
    ]);

    /// <summary>
    /// The made disc as the 30i file (29.97 fps: picture = disc frame - 9, so 14 and 79 are pictures
    /// 5 and 70) and, through --fps, as the 24p file (picture = 0.8 x (disc frame - 9) + 1: 5 and 57).
    /// </summary>
    [Theory]
    [InlineData(null, 70)]
    [InlineData("24000/1001", 57)]
    public void PlaysTheProgramsFramesUnderItsOverlayAndACoinChangesWhatItDoes(string? fps, int second)
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 150, toneHz: 440, seconds: 5);
        string roms = RomSet(Path.Combine(dir, "roms"));
        // Saved scores from an earlier run: put back at the program's first player command.
        string saved = Path.Combine(dir, "saved");
        string scoreFile = Path.Combine(saved, "highscores", "cliff.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(scoreFile)!);
        File.WriteAllBytes(scoreFile, Scores(0x07));

        var (run, shots, sound) = ShotKit.Play("cliff", roms, disc.FrameFile, dir,
            ["--max-seconds", "4.5", "--inject", "coin@1.5", .. fps is null ? Array.Empty<string>() : ["--fps", fps]]);
        var taken = ShotKit.Shots(shots);
        // At about 1 s: the disc plays on from picture 5 around the blue block (overlay 32-63, 32-63).
        var before = taken.First(t => t.Seconds > 0.8 && t.Seconds < 1.4).Png;
        Assert.InRange(LairTests.Picture(before, disc.Frames), 6, second - 1);
        var block = Overlay(before, 48, 48);
        Assert.True(block.B > 200 && block.R < 100 && block.G < 100, $"{block}");
        // From 3.3 s: after the coin (and a search of a second) the disc went on to the second frame and plays; the block is red.
        var after = taken.First(t => t.Seconds > 3.3).Png;
        Assert.InRange(LairTests.Picture(after, disc.Frames), second + 1, disc.Frames - 1);
        block = Overlay(after, 48, 48);
        Assert.True(block.R > 200 && block.G < 100 && block.B < 100, $"{block}");
        // The beep's 1000 Hz is heard after the coin only, over the disc's 440 Hz.
        Assert.True(ShotKit.Tone(sound, 1000, ^48000..) > 10 * ShotKit.Tone(sound, 1000, 12000..60000));
        // The saved table was put back, and the program's new one was kept.
        Assert.Contains("high scores loaded from", run.Stdout);
        Assert.Equal(Scores(0x42), File.ReadAllBytes(scoreFile));
    }

    [Fact]
    public void NoSaveScoresLeavesTheSavedTableAlone()
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 90, seconds: 3);
        string roms = RomSet(Path.Combine(dir, "roms"));
        string saved = Path.Combine(dir, "saved");
        string scoreFile = Path.Combine(saved, "highscores", "cliff.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(scoreFile)!);
        File.WriteAllBytes(scoreFile, Scores(0x07));

        var run = AceRunner.Run(["rom", "cliff", "--roms", roms, "--framefile", disc.FrameFile, "--no-save-scores",
            "--max-seconds", "3", "--inject", "coin@0.5", "--write-dir", saved], window: true);

        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        Assert.Contains("player: search 79 done", run.Stdout);
        Assert.Contains("high scores: not saved (--no-save-scores)", run.Stdout);
        Assert.Equal(Scores(0x07), File.ReadAllBytes(scoreFile));
    }

    /// <summary>The shot's pixel under the TMS9918's pixel (x, y) of its 256x192 picture.</summary>
    static (int R, int G, int B) Overlay(PngImage png, int x, int y)
    {
        int i = (y * png.Height / 192 * png.Width + x * png.Width / 256) * 4;
        return (png.Rgba[i], png.Rgba[i + 1], png.Rgba[i + 2]);
    }
}
