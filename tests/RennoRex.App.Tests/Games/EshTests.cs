using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using RennoRex.Boards.Esh;
using RennoRex.Laserdisc;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom esh</c> plays a ROM set this test writes. The Z80 draws a block of tiles
/// (blue when the settings hold 7 ships) and has the player search disc frame 6 (each byte held on
/// port F4 for a strobe, then the idle byte); the coin makes it blank that block, draw a yellow
/// one at the top left, turn the beeper on (misc port bit 1) and search disc frame 16 and play;
/// the pause key holds it.
/// </summary>
public class EshTests
{
    static readonly byte[] Main =
    [
        0x31, 0xFF, 0xE7,                   // 00 LD SP,E7FF
        0xAF, 0xD3, 0xFF,                   // 03 XOR A ; OUT (FF),A      latch output 7 off: no strobe NMI
        0x21, 0x94, 0xF2,                   // 06 LD HL,F294              row 20, column 20
        0x3A, 0x63, 0xE4, 0xFE, 0x07,       // 09 LD A,(E463) ; CP 7      the ship count the settings put in RAM
        0x3E, 0x01, 0x28, 0x01, 0x3C,       // 0E LD A,1 ; JR Z,13 ; INC A   tile 1 for 7 ships, else tile 2
        0xCD, 0x80, 0x00,                   // 13 CALL block
        0x3E, 0x6F, 0xCD, 0xA0, 0x00,       // 16 LD A,6F ; CALL send     digit 6
        0x3E, 0xF7, 0xCD, 0xA0, 0x00,       // 1B LD A,F7 ; CALL send     search
        0xDB, 0xF0, 0xE6, 0x01, 0x20, 0xFA, // 20 IN A,(F0) ; AND 1 ; JR NZ,20   until a coin (active low)
        0x21, 0x94, 0xF2, 0xAF,             // 26 LD HL,F294 ; XOR A
        0xCD, 0x80, 0x00,                   // 2A CALL block              blank tile 0 over it
        0x21, 0x42, 0xF0, 0x3E, 0x02,       // 2D LD HL,F042 ; LD A,2     row 2, column 2: tile 2
        0xCD, 0x80, 0x00,                   // 32 CALL block
        0x3E, 0x02, 0xD3, 0xF5,             // 35 LD A,2 ; OUT (F5),A     beeper on
        0x3E, 0x0F, 0xCD, 0xA0, 0x00,       // 39 digit 1
        0x3E, 0x6F, 0xCD, 0xA0, 0x00,       // 3E digit 6
        0x3E, 0xF7, 0xCD, 0xA0, 0x00,       // 43 search
        0x3E, 0xFD, 0xCD, 0xA0, 0x00,       // 48 play
        0x18, 0xFE,                         // 4D JR $
    ];

    /// <summary>block: tile A in 8 rows of 10 cells from HL (32 cells a row).</summary>
    static readonly byte[] Block =
    [
        0x0E, 0x08, 0x06, 0x0A, 0xE5,       // 80 LD C,8 ; 82 LD B,10 ; PUSH HL
        0x77, 0x23, 0x10, 0xFC,             // 85 LD (HL),A ; INC HL ; DJNZ 85
        0xE1, 0x11, 0x20, 0x00, 0x19,       // 89 POP HL ; LD DE,32 ; ADD HL,DE
        0x0D, 0x20, 0xF1, 0xC9,             // 8E DEC C ; JR NZ,82 ; RET
    ];

    /// <summary>send: A on the player port past the next strobe, then the idle byte that re-arms it.</summary>
    static readonly byte[] Send =
    [
        0xD3, 0xF4, 0xCD, 0xB0, 0x00,       // A0 OUT (F4),A ; CALL delay
        0x3E, 0xFF, 0xD3, 0xF4,             // A5 LD A,FF ; OUT (F4),A
        0xCD, 0xB0, 0x00, 0xC9,             // A9 CALL delay ; RET
    ];

    /// <summary>delay: about 22 ms at 3.072 MHz, longer than a strobe period.</summary>
    static readonly byte[] Delay =
    [
        0x01, 0x00, 0x0A,                   // B0 LD BC,0A00
        0x0B, 0x78, 0xB1, 0x20, 0xFB, 0xC9, // B3 DEC BC ; LD A,B ; OR C ; JR NZ,B3 ; RET
    ];

    /// <summary>
    /// Tile 1 sets plane 3 (pixel value 1), tile 2 plane 2 (value 2); with attribute 0 and misc
    /// bit 3 clear the PROM entry is the pixel value: 0 blank (bit 7), 1 blue, 2 yellow.
    /// </summary>
    static readonly (string Region, int Offset, byte[] Bytes)[] Code =
    [
        ("maincpu", 0, Main), ("maincpu", 0x80, Block), ("maincpu", 0xA0, Send), ("maincpu", 0xB0, Delay),
        ("tiles", 0x2000 + 8, Enumerable.Repeat((byte)0xFF, 8).ToArray()),
        ("tiles", 0x1000 + 16, Enumerable.Repeat((byte)0xFF, 8).ToArray()),
        ("palette", 0, [0x80, 0x60, 0x1F]),
    ];

    [Fact]
    public void PlaysTheProgramOverTheDiscAndACoinChangesWhatItDoes()
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 90, toneHz: 1500, seconds: 3);
        string roms = RomMaker.ForGame(EshGame.Definition, Path.Combine(dir, "roms"), Code);

        var (run, shots, sound) = ShotKit.Play("esh", roms, disc.FrameFile, dir, "--lives", "7", "--max-seconds", "7",
            "--inject", "coin@2.5,pause@5");
        var files = Directory.GetFiles(shots, "shot_*.png").Order().ToArray();
        Assert.True(files.Length >= 13, run.Stdout);
        // At 2 s: the still of disc frame 6 under the block at row 20, column 20, blue because
        // --lives 7 put 7 ships into the settings.
        var before = PngDecoder.Load(files[3]);
        Assert.Equal(6, ShotKit.Picture(before, disc.Frames));
        Assert.True(ShotKit.Blue(ShotKit.Overlay(before, 200, 192)));
        Assert.False(ShotKit.Yellow(ShotKit.Overlay(before, 56, 48)));
        // At 4 and 4.5 s: the coin moved the block to the top left and the disc plays on from disc frame 16.
        var late = PngDecoder.Load(files[7]);
        int a = ShotKit.Picture(late, disc.Frames), b = ShotKit.Picture(PngDecoder.Load(files[8]), disc.Frames);
        Assert.InRange(a, 16, disc.Frames - 1);
        Assert.True(b > a, $"pictures {a} then {b}");
        Assert.True(ShotKit.Yellow(ShotKit.Overlay(late, 56, 48)));
        Assert.False(ShotKit.Blue(ShotKit.Overlay(late, 200, 192)));
        // The pause key at 5 s holds the board and the disc: 5.5 and 6.5 s show one picture.
        int held = ShotKit.Picture(PngDecoder.Load(files[10]), disc.Frames);
        Assert.True(held > b, $"pictures {b} then {held}");
        Assert.Equal(held, ShotKit.Picture(PngDecoder.Load(files[12]), disc.Frames));
        // The beeper (a square wave of about 490 Hz) is heard after the coin only (the sound starts
        // some 0.5 s before the loop).
        Assert.True(ShotKit.Tone(sound, 490, 192000..240000) > 10 * ShotKit.Tone(sound, 490, 24000..96000));
    }

    /// <summary>
    /// The test switch (F2) at 2 s restarts the board: the restarted program runs at real time, so
    /// at 4 s the machine has run about 2 s since the restart, with no catch-up burst.
    /// </summary>
    [Fact]
    public void ARestartedBoardRunsAtRealTime()
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 90, seconds: 3);
        string roms = RomMaker.ForGame(EshGame.Definition, Path.Combine(dir, "roms"), Code);

        var run = AceRunner.Run(["rom", "esh", "--roms", roms, "--framefile", disc.FrameFile, "--max-seconds", "4",
            "--inject", "service@2"], window: true);

        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        Assert.Contains("the board was restarted", run.Stdout);
        Assert.Matches(@"machine time 2\.\d s, .*catch-up limit hit 0x", run.Stdout);
    }

    /// <summary>
    /// The player port as the program drives it: a byte is taken once at a strobe, however long it
    /// stays (another byte too) until the idle byte; the status is busy (00) after a byte and
    /// through a search, then D0; F3 plays to the frame of the digits before it and holds there
    /// with status E5.
    /// </summary>
    [Fact]
    public void PlayerPortTakesEachByteOnceAndHoldsAtTheStopFrame()
    {
        long now = 0;
        var disc = new SimulatedDiscTransport(() => now);
        var port = new EshPlayerPort(new LaserdiscPlayer(disc, () => now, PlayerTiming.Fixed(0.5)), 3);
        int stoppedAt = -1;
        port.StopFrameReached += f => stoppedAt = f;
        byte Strobes(int n)
        {
            byte status = 0;
            for (int i = 0; i < n; i++) { now += 16_683_333_333; status = port.Strobe(); }   // 1001/60000 s
            return status;
        }
        byte Send(byte b) { port.Write(0xFF); port.Write(b); return Strobes(1); }

        Send(LdpCodes.DigitBytes[1]);
        port.Write(LdpCodes.DigitBytes[2]);                          // no idle byte between: not taken
        Strobes(3);
        Assert.Equal(1, port.BytesTaken);
        Send(LdpCodes.DigitBytes[2]);
        Assert.Equal(EshPlayerPort.StatusBusy, Send(LdpCodes.Enter));
        Assert.Equal(EshPlayerPort.StatusBusy, Strobes(20));             // 0.33 s of the 0.5 s search
        Assert.Equal(EshPlayerPort.StatusSearched, Strobes(20));
        Assert.Equal(12, disc.CurrentFrame);

        Send(LdpCodes.DigitBytes[2]);
        Send(LdpCodes.DigitBytes[0]);
        Send(EshPlayerPort.CommandStopFrame);
        Assert.Equal(EshPlayerPort.StatusPlaying, Strobes(4));
        Assert.Equal(EshPlayerPort.StatusStopped, Strobes(30));
        Assert.Equal((20, 20), (stoppedAt, disc.CurrentFrame));
        Assert.Equal(6, port.BytesTaken);
    }
}
