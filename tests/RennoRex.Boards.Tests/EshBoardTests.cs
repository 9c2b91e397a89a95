using RennoRex.Boards.Esh;
using RennoRex.Laserdisc;

namespace RennoRex.Boards.Tests;

public class EshBoardTests
{
    /// <summary>
    /// Z80 code at the reset address: the strobe NMI off, a byte into video RAM, input port 1 into
    /// RAM, then "1", "2" and Enter to the player port, each held for a strobe and followed by the
    /// idle byte that re-arms the port.
    /// </summary>
    private static readonly byte[] Program =
    [
        0x31, 0xFF, 0xE7,       // 00 LD SP,E7FF
        0xAF, 0xD3, 0xFF,       // 03 XOR A ; OUT (FF),A      latch output 7 off: no NMI
        0x3E, 0x41,             // 06 LD A,41
        0x32, 0x00, 0xF0,       // 08 LD (F000),A
        0xDB, 0xF1,             // 0B IN A,(F1)
        0x32, 0x00, 0xE0,       // 0D LD (E000),A
        0x21, 0x40, 0x00,       // 10 LD HL,0040               command bytes, 0 ends
        0x7E, 0xB7, 0x28, 0x0C, // 13 LD A,(HL) ; OR A ; JR Z,23
        0xD3, 0xF4,             // 17 OUT (F4),A
        0xCD, 0x30, 0x00,       // 19 CALL 0030
        0x3E, 0xFF, 0xD3, 0xF4, // 1C LD A,FF ; OUT (F4),A
        0x23, 0x18, 0xF0,       // 20 INC HL ; JR 13
        0x18, 0xFE,             // 23 JR $
    ];

    /// <summary>About 22 ms at 3.072 MHz, longer than a strobe period.</summary>
    private static readonly byte[] Delay =
    [
        0x01, 0x00, 0x0A,       // 30 LD BC,0A00
        0x0B, 0x78, 0xB1,       // 33 DEC BC ; LD A,B ; OR C
        0x20, 0xFB,             // 36 JR NZ,33
        0xC9,                   // 38 RET
    ];

    [Fact]
    public void ProgramWritesVideoReadsInputAndSearchesFrame12()
    {
        byte[] commands = [LdpCodes.DigitBytes[1], LdpCodes.DigitBytes[2], LdpCodes.Enter, 0];
        string zip = BoardKit.RomSet(EshGame.Definition,
            ("maincpu", 0, Program), ("maincpu", 0x30, Delay), ("maincpu", 0x40, commands));
        EshBoard board = null!;
        var disc = new SimulatedDiscTransport(() => board.NowPs);
        board = new EshBoard(EshGame.LoadRoms(zip), disc);
        var taken = new List<byte>();
        board.PlayerPort.ByteTaken += taken.Add;
        board.SetInput(EshInput.Up, true);

        board.RunSeconds(1.5);

        Assert.Equal(0x41, board.VideoMemory[0]);
        Assert.Equal(0xFE, board.Ram[0]);
        Assert.Equal(commands[..3], taken);
        Assert.Contains("Seek 12", disc.Calls);
    }
}
