using RennoRex.Boards.Mach3;
using RennoRex.Laserdisc;

namespace RennoRex.Boards.Tests;

public class Mach3BoardTests
{
    /// <summary>The 8088 starts at FFFF:0000, ROM offset 9FF0: a far jump to the program at 0600:0000.</summary>
    private static readonly byte[] ResetJump = [0xEA, 0x00, 0x00, 0x00, 0x06]; // JMP 0600:0000

    /// <summary>
    /// 8088 code at ROM offset 0: a stack in RAM, the NMI vector at an IRET, a byte into RAM,
    /// control group 0 into RAM, colour 1, object 0 at X 10, Y 20 with code FF, the command words
    /// at 6070 to the player port, then, once the status shows a valid frame, its low digits and
    /// the first bytes of its target data block into RAM.
    /// </summary>
    private static readonly byte[] Program =
    [
        0x31, 0xC0, 0x8E, 0xD8, 0x8E, 0xD0, // 00 XOR AX,AX ; MOV DS,AX ; MOV SS,AX
        0xBC, 0x00, 0x20,                   // 06 MOV SP,2000
        0xC7, 0x06, 0x08, 0x00, 0x80, 0x00, // 09 MOV WORD [0008],0080     NMI at 0600:0080
        0xC7, 0x06, 0x0A, 0x00, 0x00, 0x06, // 0F MOV WORD [000A],0600
        0xC6, 0x06, 0x00, 0x01, 0x42,       // 15 MOV BYTE [0100],42
        0xA0, 0x01, 0x58, 0xA2, 0x01, 0x01, // 1A MOV AL,[5801] ; MOV [0101],AL
        0xC6, 0x06, 0x02, 0x50, 0xAB,       // 20 MOV BYTE [5002],AB       colour 1: green A, blue B
        0xC6, 0x06, 0x03, 0x50, 0x0C,       // 25 MOV BYTE [5003],0C       red C
        0xC6, 0x06, 0x00, 0x30, 0x14,       // 2A MOV BYTE [3000],14       object 0: Y
        0xC6, 0x06, 0x01, 0x30, 0x0A,       // 2F MOV BYTE [3001],0A       X
        0xC6, 0x06, 0x02, 0x30, 0xFF,       // 34 MOV BYTE [3002],FF       code
        0xBE, 0x70, 0x60,                   // 39 MOV SI,6070
        0xAC, 0x3C, 0xFF, 0x74, 0x05,       // 3C LODSB ; CMP AL,FF ; JZ 46
        0xA2, 0x05, 0x58,                   // 41 MOV [5805],AL
        0xEB, 0xF6,                         // 44 JMP 3C
        0xA0, 0x07, 0x58, 0xA8, 0x20,       // 46 MOV AL,[5807] ; TEST AL,20
        0x74, 0xF9,                         // 4B JZ 46                    until the frame is valid
        0xA0, 0x05, 0x58, 0xA2, 0x02, 0x01, // 4D MOV AL,[5805] ; MOV [0102],AL   frame's low digits
        0xC6, 0x06, 0x06, 0x58, 0x00,       // 53 MOV BYTE [5806],00       latch the frame's data block
        0xA0, 0x07, 0x58, 0xA2, 0x03, 0x01, // 58 MOV AL,[5807] ; MOV [0103],AL   its bytes 1 and 2
        0xA0, 0x07, 0x58, 0xA2, 0x04, 0x01, // 5E MOV AL,[5807] ; MOV [0104],AL
        0xEB, 0xFE,                         // 64 JMP $
    ];

    /// <summary>
    /// Remote words, 0x20 | the code bit-reversed: search (11), digits 2 4 (18 20), a zero word so
    /// that the repeated 4 is taken, digits 4 5 (20 21), search; FF ends the list.
    /// </summary>
    private static readonly byte[] Words = [0x3A, 0x29, 0x25, 0x00, 0x25, 0x35, 0x3A, 0xFF];

    [Fact]
    public void ProgramSearchesFrame2445ReadsItsTargetDataAndItsObjectIsDrawn()
    {
        string zip = BoardKit.RomSet(Mach3Game.Definition,
            ("maincpu", 0x9FF0, ResetJump), ("maincpu", 0, Program), ("maincpu", 0x70, Words),
            ("maincpu", 0x80, [0xCF]),          // IRET
            ("fg", 0, [0x80]),                  // graphics entry 0, plane 0: top-left pixel
            ("target", 2 * 1024 + 1, [0xAB, 0xCD])); // frame 2445 is in block 2
        Mach3Board board = null!;
        var disc = new SimulatedDiscTransport(() => board.NowPs);
        board = new Mach3Board(Mach3Game.LoadRoms(zip), disc);
        board.SetInput(Mach3Input.Coin1, true);

        board.RunSeconds(1.5);

        Assert.Equal(0x42, board.Ram[0x100]);
        Assert.Equal(0x25, board.Ram[0x101]);
        Assert.Equal(0x45, board.Ram[0x102]);
        Assert.Equal(0xAB, board.Ram[0x103]);
        Assert.Equal(0xCD, board.Ram[0x104]);
        Assert.Contains("Seek 2445", disc.Calls);
        var rgba = new byte[Mach3Video.Width * Mach3Video.Height * 4];
        board.Video.RenderRgba(board.SnapshotTiles, board.SnapshotForeground, board.SnapshotColour, board.SnapshotControl, rgba);
        int at = (20 * Mach3Video.Width + 10) * 4;
        Assert.Equal(new byte[] { 0xCC, 0xAA, 0xBB, 0xFF }, rgba[at..(at + 4)]);
    }
}
