using RennoRex.Boards.Sdq;
using RennoRex.Laserdisc;

namespace RennoRex.Boards.Tests;

public class SdqBoardTests
{
    /// <summary>
    /// Z80 code at the reset address: DIP A into RAM, then "123", Enter and Play through the
    /// player port, one byte every two fields (HALT waits for the field IRQ, which the handler at
    /// 38 acknowledges on port 4); then a character into the overlay, the buttons into RAM and a
    /// write to the SN76489.
    /// </summary>
    private static readonly byte[] Program =
    [
        0xF3, 0x31, 0x00, 0x48, 0xED, 0x56, // 00 DI ; LD SP,4800 ; IM 1
        0xDB, 0x02, 0x32, 0x00, 0x40,       // 06 IN A,(2) ; LD (4000),A
        0x21, 0x50, 0x00, 0xFB,             // 0B LD HL,0050 ; EI
        0x7E, 0xD3, 0x00, 0x76, 0x76,       // 0F LD A,(HL) ; OUT (0),A ; HALT ; HALT
        0x23, 0xFE, 0xFD, 0x20, 0xF6,       // 14 INC HL ; CP FD ; JR NZ,0F
        0x3E, 0x01, 0x32, 0x40, 0x5C,       // 19 LD A,1 ; LD (5C40),A   map row 2 = screen row 0
        0xDB, 0x04, 0x32, 0x01, 0x40,       // 1E IN A,(4) ; LD (4001),A
        0x3E, 0x9F, 0xD3, 0x08,             // 23 LD A,9F ; OUT (8),A
        0x18, 0xFE,                         // 27 JR $
    ];

    private static readonly byte[] Handler = [0xF5, 0x3E, 0x40, 0xD3, 0x04, 0xF1, 0xFB, 0xED, 0x4D];

    private static readonly byte[] Commands = [0x0F, 0x8F, 0x4F, LdpCodes.Enter, LdpCodes.Play];

    [Fact]
    public void ProgramReadsSwitchesDrawsOverlayAndPlaysFromFrame123()
    {
        string zip = BoardKit.RomSet(SdqGame.Definition, ("maincpu", 0, Program), ("maincpu", 0x38, Handler),
            ("maincpu", 0x50, Commands), ("chars", 32, Enumerable.Repeat((byte)0x11, 32).ToArray()),
            ("palette", 1, [0xE0]));
        var options = new SdqOptions { DipA = 0x5A, Timing = PlayerTiming.Instant };
        long now = 0;
        var disc = new SimulatedDiscTransport(() => now);
        var board = new SdqBoard(SdqGame.LoadRoms(zip), disc, options);
        var taken = new List<byte>();
        board.PlayerByteTaken += taken.Add;
        board.SetInput(SdqInput.Coin1, true);

        for (int ms = 1; ms <= 400; ms++) board.RunUntil(now = ms * 1_000_000_000L);

        Assert.Equal(Commands, taken);
        Assert.Equal(LdpState.Playing, board.Player.State);
        Assert.InRange(disc.CurrentFrame, 123, 140);
        Assert.Equal(0x5A, board.Ram[0]);
        Assert.Equal(0xFB, board.Ram[1]);
        Assert.Equal(0x9F, Assert.Single(board.TakeSoundWrites()).Value);
        var rgba = new byte[SdqVideo.Width * SdqVideo.Height * 4];
        board.Video.RenderRgba(board.CharacterMemory, board.CharacterMemory2, false, rgba);
        Assert.Equal([255, 0, 0, 255], rgba[..4]);
        Assert.Equal(0, rgba[8 * 4 + 3]);
        Assert.Equal(0, board.UnmappedAccesses);
    }

    /// <summary>
    /// The port's rules: a byte is taken once until it changes, a search sent while a clip plays
    /// to its stop frame waits for the clip's end, and a frame-number request while playing answers
    /// no further than the play time reaches, though the disc's picture runs ahead (here at twice
    /// the rate).
    /// </summary>
    [Fact]
    public void PortTakesChangesHoldsSearchToClipEndAndClampsFrameReplies()
    {
        long now = 0;
        var disc = new SimulatedDiscTransport(() => now, 1, 50000, 60000, 1001);
        var port = new SdqPlayerPort(new LaserdiscPlayer(disc, () => now, PlayerTiming.Instant), () => now, new SdqOptions());
        var taken = new List<byte>();
        port.ByteTaken += taken.Add;
        byte Field(byte? b = null)
        {
            if (b != null) port.Write(b.Value);
            now += 16_683_333_333;
            port.Field();
            return port.Read();
        }

        // "1", "0", "0" (the repeated 0 counts only after an idle byte), autostop: a clip from frame 1
        // to 100; then "500" and Enter while it plays.
        foreach (byte b in new byte[] { 0x0F, 0x3F, 0x3F, 0xFF, 0x3F, SdqPlayerPort.CommandAutoStop }) Field(b);
        foreach (byte b in new byte[] { 0xAF, 0x3F, 0xFF, 0x3F, LdpCodes.Enter }) Field(b);
        Assert.Equal(1, port.HeldEnters);
        for (int i = 0; i < 200 && port.StopFrame >= 0; i++) Field();
        Field();
        Field();
        Assert.Equal(500, disc.CurrentFrame);
        Assert.Equal([0x0F, 0x3F, 0x3F, SdqPlayerPort.CommandAutoStop, 0xAF, 0x3F, 0x3F, LdpCodes.Enter], taken);

        Field(LdpCodes.Play);
        for (int i = 0; i < 30; i++) Field();
        Field(SdqPlayerPort.CommandFrameRequest);
        int reported = 0;
        for (int i = 0; i < 5; i++) reported = reported * 10 + Field();
        Assert.Equal(1, port.FrameRequests);
        Assert.Equal(1, port.ClampedFrameRequests);
        Assert.InRange(reported, 510, disc.CurrentFrame - 10);
    }
}
