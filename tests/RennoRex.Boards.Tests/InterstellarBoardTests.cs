using RennoRex.Boards.Interstellar;
using RennoRex.Laserdisc;

namespace RennoRex.Boards.Tests;

public class InterstellarBoardTests
{
    /// <summary>Game Z80: bytes into work and sprite RAM, input port 0 into RAM, then Play into the
    /// mailbox to the controller. The scheduler runs each CPU up to the next event in turn, so the
    /// write waits past the first field, when the controller has set its stack.</summary>
    private static readonly byte[] Game =
    [
        0x31, 0xFF, 0xAF,       // 00 LD SP,AFFF
        0x3E, 0x42,             // 03 LD A,42
        0x32, 0x00, 0xA0,       // 05 LD (A000),A
        0x3E, 0x24,             // 08 LD A,24
        0x32, 0x00, 0xB0,       // 0A LD (B000),A
        0xDB, 0x00,             // 0D IN A,(0)
        0x32, 0x01, 0xA0,       // 0F LD (A001),A
        0x01, 0x00, 0x0A,       // 12 LD BC,0A00               about 22 ms, past the first field
        0x0B, 0x78, 0xB1,       // 15 DEC BC ; LD A,B ; OR C
        0x20, 0xFB,             // 18 JR NZ,15
        0x3E, 0xFD,             // 1A LD A,FD
        0xD3, 0x05,             // 1C OUT (5),A
        0x18, 0xFE,             // 1E JR $
    ];

    /// <summary>Controller Z80: idles; its mailbox NMI passes the byte on to the player bus.</summary>
    private static readonly byte[] Controller = [0x31, 0x00, 0x20, 0x18, 0xFE];     // LD SP,2000 ; JR $
    private static readonly byte[] ControllerNmi = [0xDB, 0x01, 0xD3, 0x00, 0xED, 0x45]; // 66 IN A,(1) ; OUT (0),A ; RETN

    [Fact]
    public void GameCpuFillsVideoRamAndPlaysThroughController()
    {
        string zip = BoardKit.RomSet(InterstellarGame.Definition,
            ("maincpu", 0, Game), ("controller", 0, Controller), ("controller", 0x66, ControllerNmi),
            ("sound", 0, [0x18, 0xFE]));
        InterstellarBoard board = null!;
        var disc = new SimulatedDiscTransport(() => board.NowPs);
        board = new InterstellarBoard(InterstellarGame.LoadRoms(zip), disc);
        var codes = new List<byte>();
        board.PlayerBus.CodeTaken += codes.Add;
        board.SetInput(InterstellarInput.Fazer, true);

        board.RunSeconds(0.1);

        Assert.Equal(new[] { LdpCodes.Play }, codes);
        Assert.Equal(1, board.Player.PlayCount);
        Assert.Equal(LdpState.Playing, board.Player.State);
        Assert.Equal(0x42, board.VideoRam[0]);
        Assert.Equal(0x10, board.VideoRam[1]);
        Assert.Equal(0x24, board.VideoRam[InterstellarBoard.RamSize]);
    }
}
