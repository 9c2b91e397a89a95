using RennoRex.Boards.Badlands;
using RennoRex.Laserdisc;

namespace RennoRex.Boards.Tests;

public class BadlandsBoardTests
{
    /// <summary>
    /// 6809 code at $C000 (the reset vector points there): "1", "2" and Enter to the player port
    /// at $0800, a character into the character map, the input port into RAM, then the player
    /// status polled until it reports the search done.
    /// </summary>
    private static readonly byte[] Program =
    [
        0x86, 0x0F, 0xB7, 0x08, 0x00, // C000 LDA #$0F ; STA $0800   digit 1
        0x86, 0x8F, 0xB7, 0x08, 0x00, // C005 LDA #$8F ; STA $0800   digit 2
        0x86, 0xF7, 0xB7, 0x08, 0x00, // C00A LDA #$F7 ; STA $0800   Enter
        0x86, 0x41, 0xB7, 0x40, 0x00, // C00F LDA #$41 ; STA $4000
        0xB6, 0x18, 0x00,             // C014 LDA $1800
        0xB7, 0x40, 0x01,             // C017 STA $4001
        0xB6, 0x10, 0x00,             // C01A LDA $1000
        0x81, 0xD0, 0x26, 0xF9,       // C01D CMPA #$D0 ; BNE C01A   until search done
        0xB7, 0x40, 0x02,             // C021 STA $4002
        0x20, 0xFE,                   // C024 BRA *
    ];

    [Fact]
    public void ProgramSearchesFrame12WritesCharacterMapAndReadsInputs()
    {
        string zip = BoardKit.RomSet(BadlandsGame.Definition, ("maincpu", 0, Program), ("maincpu", 0x3FFE, [0xC0, 0x00]));
        BadlandsBoard board = null!;
        var disc = new SimulatedDiscTransport(() => board.NowPs);
        board = new BadlandsBoard(BadlandsGame.LoadRoms(zip), disc);
        var taken = new List<byte>();
        board.PlayerByteTaken += taken.Add;
        board.SetInput(BadlandsInput.Shoot, true);

        board.RunSeconds(1.5);

        Assert.Equal(new byte[] { 0x0F, 0x8F, 0xF7 }, taken);
        Assert.Contains("Seek 12", disc.Calls);
        Assert.Equal(0x41, board.CharacterMap[0]);
        Assert.Equal(0xDF, board.Ram[1]);
        Assert.Equal(BadlandsPlayerPort.StatusSearchDone, board.Ram[2]);
    }
}
