using RennoRex.Boards.Cliff;

namespace RennoRex.Boards.Tests;

public class CliffBoardTests
{
    /// <summary>
    /// Z80 code at the reset address: switch row 5 into RAM, a byte into VRAM through the VDP
    /// ports, then eleven rising edges on the burst gate (port 66) whose gaps, timed by a count-down
    /// loop of 26 cycles a turn, spell one command frame.
    /// </summary>
    private static readonly byte[] Program =
    [
        0x31, 0xFF, 0xEF,       // 00 LD SP,EFFF
        0x3E, 0x05, 0xD3, 0x60, // 03 LD A,5 ; OUT (60),A     select row 5
        0xDB, 0x62,             // 07 IN A,(62)
        0x32, 0x00, 0xE0,       // 09 LD (E000),A
        0xAF, 0xD3, 0x54,       // 0C XOR A ; OUT (54),A      VRAM address 0000, for writing
        0x3E, 0x40, 0xD3, 0x54, // 0F LD A,40 ; OUT (54),A
        0x3E, 0x5A, 0xD3, 0x44, // 13 LD A,5A ; OUT (44),A
        0x21, 0x40, 0x00,       // 17 LD HL,0040               gap table
        0x3E, 0x01, 0xD3, 0x66, // 1A LD A,1 ; OUT (66),A      rising edge: a burst
        0xAF, 0xD3, 0x66,       // 1E XOR A ; OUT (66),A
        0x4E, 0x23, 0x46, 0x23, // 21 LD C,(HL) ; INC HL ; LD B,(HL) ; INC HL
        0x78, 0xB1, 0x28, 0x08, // 25 LD A,B ; OR C ; JR Z,31
        0x0B, 0x78, 0xB1,       // 29 DEC BC ; LD A,B ; OR C
        0x20, 0xFB,             // 2C JR NZ,29
        0xC3, 0x1A, 0x00,       // 2E JP 1A
        0x18, 0xFE,             // 31 JR $
    ];

    /// <summary>About 4,000 cycles (1 ms at 4 MHz) for a 0 symbol, 8,000 for a 1.</summary>
    private static byte[] Gaps(params int[] symbols) =>
        [.. symbols.SelectMany(s => BitConverter.GetBytes((ushort)(s == 0 ? 150 : 305))), 0, 0];

    [Fact]
    public void ProgramReadsSwitchesWritesVramAndPulsesPlayCommand()
    {
        // Start 0,0,1; code 5 least significant bit first; end 0,0.
        byte[] gaps = Gaps(0, 0, 1, 1, 0, 1, 0, 0, 0, 0);
        string zip = BoardKit.RomSet(CliffGame.Definition, ("maincpu", 0, Program), ("maincpu", 0x40, gaps));
        var board = CliffBoard.CreateSimulated(CliffGame.LoadRom(zip));
        board.SetInput(CliffInput.Coin1, true);

        board.RunSeconds(0.1);

        Assert.Equal(0xFE, board.Ram[0]);
        Assert.Equal(0x5A, board.Vdp.Vram[0]);
        Assert.Equal((1L, 0L), (board.Player.Decoder.FramesDecoded, board.Player.Decoder.BadFrames));
        Assert.Equal(RennoRex.Laserdisc.CliffLaserdiscPlayer.CodePlay, board.Player.LastCode);
        Assert.Equal(1, board.Player.PlayCount);
    }
}
