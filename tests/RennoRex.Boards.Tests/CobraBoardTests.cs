using RennoRex.Boards.Cobra;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;

namespace RennoRex.Boards.Tests;

public class CobraBoardTests
{
    /// <summary>
    /// MAIN 6502 code at $FF00: the ACIA reset and set up, Play ('@') sent to the LDP-1000, a byte
    /// into the tile RAM, the controls into RAM, then the player's first reply read from the ACIA
    /// into RAM. The vectors at $FFFA point reset here and NMI/IRQ at an RTI.
    /// </summary>
    private static readonly byte[] Program =
    [
        0xA9, 0x03, 0x8D, 0x06, 0x10, // FF00 LDA #$03 ; STA $1006   ACIA master reset
        0xA9, 0x15, 0x8D, 0x06, 0x10, // FF05 LDA #$15 ; STA $1006
        0xA9, 0x40, 0x8D, 0x07, 0x10, // FF0A LDA #'@' ; STA $1007   Play
        0xA9, 0x5A, 0x8D, 0x00, 0x20, // FF0F LDA #$5A ; STA $2000
        0xAD, 0x00, 0x10,             // FF14 LDA $1000
        0x8D, 0x01, 0x02,             // FF17 STA $0201
        0xAD, 0x06, 0x10,             // FF1A LDA $1006
        0x29, 0x01, 0xF0, 0xF9,       // FF1D AND #$01 ; BEQ FF1A    until a byte is received
        0xAD, 0x07, 0x10,             // FF21 LDA $1007
        0x8D, 0x00, 0x02,             // FF24 STA $0200
        0x4C, 0x27, 0xFF,             // FF27 JMP FF27
        0x40,                         // FF2A RTI
    ];

    private static readonly byte[] Vectors = [0x2A, 0xFF, 0x00, 0xFF, 0x2A, 0xFF];

    public static TheoryData<string> Games => ["cobra", "bega", "roadblaster"];

    [Theory]
    [MemberData(nameof(Games))]
    public void ProgramPlaysOverTheSerialLinkAndReadsTheReply(string game)
    {
        (GameDefinition def, Func<string, CobraRoms> load) = game switch
        {
            "cobra" => (CobraGame.Definition, CobraGame.LoadRoms),
            "bega" => (BegaGame.Definition, BegaGame.LoadRoms),
            _ => (RoadBlasterGame.Definition, (Func<string, CobraRoms>)RoadBlasterGame.LoadRoms),
        };
        // The main ROM ends at $FFFF whatever its size.
        int top = def.Regions[0].Size - 0x10000;
        string zip = BoardKit.RomSet(def, ("maincpu", top + 0xFF00, Program), ("maincpu", top + 0xFFFA, Vectors));
        var board = CobraBoard.CreateSimulated(load(zip));
        board.SetInput(CobraInput.Fire1, true);

        board.RunSeconds(0.2);

        Assert.Equal(1, board.Player.PlayCount);
        Assert.Equal(Ldp1000State.Playing, board.Player.State);
        Assert.Equal(Ldp1000Player.ReplyAck, board.Ram[0x200]);
        Assert.Equal(0xEF, board.Ram[0x201]);
        Assert.Equal(0x5A, board.TileRam[0]);
    }
}
