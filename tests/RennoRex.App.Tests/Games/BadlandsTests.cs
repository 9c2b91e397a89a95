using RennoRex.App.Audio;
using RennoRex.App.Cli;
using RennoRex.App.Graphics;
using RennoRex.Boards.Badlands;
using RennoRex.Laserdisc;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>
/// <c>ace rom badlands</c> plays a ROM set this test writes. The 6809 draws a block of
/// characters (blue when the DIP switches say 7 lives) and searches the player to disc frame 158
/// (picture 6: the file starts at disc frame 152); the coin makes it blank that block, draw a
/// yellow one at the top left, start a 499 Hz tone on the first SN76489 and search disc frame 168
/// and play; the pause key holds it.
/// </summary>
public class BadlandsTests
{
    static readonly byte[] Main =
    [
        0x10, 0xCE, 0x4B, 0xF0,             // C000 LDS #4BF0
        0x8E, 0x45, 0x1C, 0x86, 0x01,       // C004 LDX #451C ; LDA #1     screen row 18, column 20: character 1
        0xF6, 0x00, 0x00, 0xC5, 0x03,       // C009 LDB 0000 ; BITB #3     DIP bank 2 lives bits: 00 = 7 lives?
        0x27, 0x01, 0x4C,                   // C00E BEQ C011 ; INCA        else character 2
        0xBD, 0xC0, 0x80,                   // C011 JSR block
        0x86, 0x0F, 0xB7, 0x08, 0x00,       // C014 LDA #0F ; STA 0800     digit 1
        0x86, 0xAF, 0xB7, 0x08, 0x00,       // C019 digit 5
        0x86, 0x9F, 0xB7, 0x08, 0x00,       // C01E digit 8
        0x86, 0xF7, 0xB7, 0x08, 0x00,       // C023 search
        0xB6, 0x18, 0x00, 0x85, 0x01,       // C028 LDA 1800 ; BITA #1     until a coin (active low)
        0x26, 0xF9,                         // C02D BNE C028
        0x8E, 0x45, 0x1C, 0x4F,             // C02F LDX #451C ; CLRA
        0xBD, 0xC0, 0x80,                   // C033 JSR block              blank character 0 over it
        0x8E, 0x41, 0x0A, 0x86, 0x02,       // C036 LDX #410A ; LDA #2     row 2, column 2: character 2
        0xBD, 0xC0, 0x80,                   // C03B JSR block
        0x86, 0x01, 0xB7, 0x00, 0x00,       // C03E LDA #01 ; STA 0000     80 07 90 (bit-reversed as the board wires
        0x86, 0xE0, 0xB7, 0x00, 0x00,       // C043 LDA #E0 ; STA 0000     the bus): tone 0 period 0x70 (1.789773 MHz
        0x86, 0x09, 0xB7, 0x00, 0x00,       // C048 LDA #09 ; STA 0000     / 32 / 112 = 499 Hz), full volume
        0x86, 0x0F, 0xB7, 0x08, 0x00,       // C04D digit 1
        0x86, 0x6F, 0xB7, 0x08, 0x00,       // C052 digit 6
        0x86, 0x9F, 0xB7, 0x08, 0x00,       // C057 digit 8
        0x86, 0xF7, 0xB7, 0x08, 0x00,       // C05C search
        0x86, 0xFD, 0xB7, 0x08, 0x00,       // C061 play
        0x20, 0xFE,                         // C066 BRA *
    ];

    /// <summary>block: character A in 8 rows of 10 cells from X (the map is 64 cells wide).</summary>
    static readonly byte[] Block =
    [
        0xC6, 0x08,                         // C080 LDB #8
        0x10, 0x8E, 0x00, 0x0A,             // C082 LDY #10
        0xA7, 0x80, 0x31, 0x3F, 0x26, 0xFA, // C086 STA ,X+ ; LEAY -1,Y ; BNE C086
        0x30, 0x88, 0x36,                   // C08C LEAX 54,X
        0x5A, 0x26, 0xF0, 0x39,             // C08F DECB ; BNE C082 ; RTS
    ];

    /// <summary>
    /// Character 1 is colour 1, character 2 colour 2 (two pixels a byte); the PROM makes colour 1
    /// blue and colour 2 yellow. Colour 0 lets the disc show through.
    /// </summary>
    static readonly (string Region, int Offset, byte[] Bytes)[] Code =
    [
        ("maincpu", 0, Main), ("maincpu", 0x80, Block), ("maincpu", 0x3FFE, [0xC0, 0x00]),
        ("chars", 32, Enumerable.Repeat((byte)0x11, 32).ToArray()),
        ("chars", 64, Enumerable.Repeat((byte)0x22, 32).ToArray()),
        ("palette", 1, [0x03, 0xFC]),
    ];

    [Fact]
    public void PlaysTheProgramOverTheDiscAndACoinChangesWhatItDoes()
    {
        string dir = ShotKit.TempDir();
        var disc = DiscMaker.Make(dir, frames: 90, toneHz: 1500, seconds: 3);
        string roms = RomMaker.ForGame(BadlandsGame.Definition, Path.Combine(dir, "roms"), Code);

        var (run, shots, sound) = ShotKit.Play("badlands", roms, disc.FrameFile, dir, "--lives", "7", "--max-seconds",
            "7", "--inject", "coin@2.5,pause@5");
        var files = Directory.GetFiles(shots, "shot_*.png").Order().ToArray();
        Assert.True(files.Length >= 13, run.Stdout);
        // At 2 s: the still of disc frame 158 under the block (screen rows 18-25, columns 20-29),
        // blue because --lives 7 cleared the program's DIP bits.
        var before = PngDecoder.Load(files[3]);
        Assert.Equal(6, ShotKit.Picture(before, disc.Frames));
        Assert.True(ShotKit.Blue(Overlay(before, 200, 176)));
        Assert.False(ShotKit.Yellow(Overlay(before, 56, 48)));
        // At 4 and 4.5 s: the coin moved the block to the top left and the disc plays on from disc frame 168.
        var late = PngDecoder.Load(files[7]);
        int a = ShotKit.Picture(late, disc.Frames), b = ShotKit.Picture(PngDecoder.Load(files[8]), disc.Frames);
        Assert.InRange(a, 16, disc.Frames - 1);
        Assert.True(b > a, $"pictures {a} then {b}");
        Assert.True(ShotKit.Yellow(Overlay(late, 56, 48)));
        Assert.False(ShotKit.Blue(Overlay(late, 200, 176)));
        // The pause key at 5 s holds the board and the disc: 5.5 and 6.5 s show one picture.
        int held = ShotKit.Picture(PngDecoder.Load(files[10]), disc.Frames);
        Assert.True(held > b, $"pictures {b} then {held}");
        Assert.Equal(held, ShotKit.Picture(PngDecoder.Load(files[12]), disc.Frames));
        // The chip's tone is heard after the coin only (the sound starts some 0.5 s before the loop).
        Assert.True(ShotKit.Tone(sound, 499, 192000..240000) > 10 * ShotKit.Tone(sound, 499, 24000..96000));
    }

    /// <summary>
    /// The player port's statuses as the program polls them (FC while searching, D0 once, E5 on
    /// the still, E4 playing, FC after stop), and the hit replay switch: 20 then '3' jumps the
    /// playing disc back 30 frames to a still only with the switch on.
    /// </summary>
    [Theory]
    [InlineData(true, 41, BadlandsPlayerPort.StatusStill)]
    [InlineData(false, 71, BadlandsPlayerPort.StatusPlaying)]
    public void PlayerPortReportsWhatTheProgramPolls(bool hitReplay, int frameAfterRewind, byte statusAfterRewind)
    {
        long now = 0;
        var disc = new SimulatedDiscTransport(() => now);
        var port = new BadlandsPlayerPort(new LaserdiscPlayer(disc, () => now, PlayerTiming.Fixed(0.5))) { HitReplay = hitReplay };
        var statuses = new List<byte>();
        foreach (byte b in (byte[])[0x0F, 0x8F, 0xF7]) port.Write(b);   // 1 2 Enter
        statuses.Add(port.Read());
        now += 1_000_000_000_000;
        statuses.AddRange([port.Read(), port.Read()]);
        port.Write(0xFD);
        statuses.Add(port.Read());
        Assert.Equal([0xFC, 0xD0, 0xE5, 0xE4], statuses);
        Assert.Equal(12, disc.CurrentFrame);

        now += 2_000_000_000_000;                                       // 59 frames on
        port.Write(0x20);
        port.Write(0x33);
        Assert.Equal(frameAfterRewind, disc.CurrentFrame);
        Assert.Equal(statusAfterRewind, port.Read());
        port.Write(0xF9);
        Assert.Equal(BadlandsPlayerPort.StatusStopped, port.Read());
    }

    /// <summary>
    /// The output latches gate the interrupts the program runs on: latch 6 one IRQ a field
    /// (until the handler writes 0 to it), latch 7 one FIRQ every 32 lines (8.2 a field), latch 4
    /// one NMI for each time it is turned on.
    /// </summary>
    [Fact]
    public void LatchesGateTheFieldIrqTheLineFirqAndOneNmi()
    {
        byte[] main =
        [
            0x10, 0xCE, 0x4B, 0xF0,             // C000 LDS #4BF0
            0x86, 0x01, 0xB7, 0x10, 0x06,       // C004 LDA #1 ; STA 1006      latch 6 on
            0xB7, 0x10, 0x07, 0xB7, 0x10, 0x04, // C009 STA 1007 ; STA 1004    latches 7 and 4 on
            0x1C, 0xAF, 0x20, 0xFE,             // C00F ANDCC #AF ; BRA *
        ];
        // C020 IRQ, C030 FIRQ: INC counter ; CLR latch ; LDA #1 ; STA latch ; RTI. C040 NMI: INC 4012 ; RTI.
        byte[] Handler(byte counter, byte latch) => [0x7C, 0x40, counter, 0x7F, 0x10, latch, 0x86, 0x01, 0xB7, 0x10, latch, 0x3B];
        string zip = RomMaker.ForGame(BadlandsGame.Definition, Path.Combine(ShotKit.TempDir(), "roms"),
        [
            ("maincpu", 0, main), ("maincpu", 0x20, Handler(0x10, 0x06)), ("maincpu", 0x30, Handler(0x11, 0x07)),
            ("maincpu", 0x40, [0x7C, 0x40, 0x12, 0x3B]),
            ("maincpu", 0x3FF6, [0xC0, 0x30, 0xC0, 0x20, 0x00, 0x00, 0xC0, 0x40, 0xC0, 0x00]),
        ]);
        BadlandsBoard board = null!;
        board = new BadlandsBoard(BadlandsGame.LoadRoms(zip), new SimulatedDiscTransport(() => board.NowPs));

        board.RunSeconds(0.25);

        Assert.InRange(board.Ram[0x10], board.Fields - 1, board.Fields);
        Assert.InRange(board.Ram[0x11], 121, 124);                      // 0.25 s / 2.034 ms
        Assert.Equal(1, board.Ram[0x12]);
    }

    /// <summary>The screenshot's pixel under the overlay's pixel (x, y) of the 256x224 character screen.</summary>
    static (int R, int G, int B) Overlay(PngImage png, int x, int y)
    {
        int i = ((y * png.Height / 224 * png.Width) + (x * png.Width / 256)) * 4;
        return (png.Rgba[i], png.Rgba[i + 1], png.Rgba[i + 2]);
    }
}
