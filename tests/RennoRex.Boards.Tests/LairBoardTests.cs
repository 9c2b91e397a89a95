using System.IO.Compression;
using RennoRex.Boards.Lair;
using RennoRex.Laserdisc;

namespace RennoRex.Boards.Tests;

public class LairBoardTests
{
    /// <summary>
    /// Z80 code at the reset address: an LED digit, the controls into RAM, then "200", Enter and
    /// Play through the player port (data at E020, latched by control bit 5 going low at E008).
    /// </summary>
    private static readonly byte[] Program =
    [
        0x3E, 0x05, 0x32, 0x30, 0xE0,       // 00 LD A,5 ; LD (E030),A      LED digit 0
        0x3A, 0x08, 0xC0, 0x32, 0x00, 0xA0, // 05 LD A,(C008) ; LD (A000),A  controls into RAM
        0x21, 0x40, 0x00,                   // 0B LD HL,0040                 command bytes
        0x06, 0x05,                         // 0E LD B,5
        0x7E, 0x32, 0x20, 0xE0,             // 10 LD A,(HL) ; LD (E020),A    data
        0x3E, 0x10, 0x32, 0x08, 0xE0,       // 14 LD A,10 ; LD (E008),A      latch
        0x3E, 0x30, 0x32, 0x08, 0xE0,       // 19 LD A,30 ; LD (E008),A
        0x23, 0x10, 0xEF,                   // 1E INC HL ; DJNZ 10
        0x18, 0xFE,                         // 21 JR $
    ];

    private static readonly byte[] Commands = [0x8F, 0x3F, 0x3F, LdpCodes.Enter, LdpCodes.Play];

    [Theory]
    [InlineData("lair")]
    [InlineData("ace")]
    public void ProgramLightsLedReadsControlsAndPlaysFromFrame200(string game)
    {
        var profile = GameProfile.ByName(game)!;
        string zip = BoardKit.RomSet(profile.Definition, ("maincpu", 0, Program), ("maincpu", 0x40, Commands));
        LairFamilyBoard board = game == "lair"
            ? LairBoard.CreateSimulated(LairGame.LoadRom(zip))
            : AceBoard.CreateSimulated(AceGame.LoadRom(zip));
        board.SetInput(LairInput.Sword, true);

        board.RunSeconds(1.5);

        Assert.Equal(5, board.Led[0]);
        Assert.Equal(0xEF, board.Ram[0]);
        Assert.Contains("Seek 200", ((SimulatedDiscTransport)board.Transport).Calls);
        Assert.Equal(LdpState.Playing, board.Player.State);
    }

    [Fact]
    public void LooseChipsLoadLikeTheZipAndABadChipStopsTheLoad()
    {
        string zip = BoardKit.RomSet(LairGame.Definition, ("maincpu", 0, Program));
        string folder = Path.Combine(Path.GetDirectoryName(zip)!, "loose");
        ZipFile.ExtractToDirectory(zip, folder);

        Assert.Equal(LairGame.LoadRom(zip), LairGame.LoadRom(folder));

        string chip = Path.Combine(folder, "dl_f2_u2.bin");
        byte[] bytes = File.ReadAllBytes(chip);
        bytes[0] ^= 1;
        File.WriteAllBytes(chip, bytes);
        var e = Assert.Throws<InvalidDataException>(() => LairGame.LoadRom(folder));
        Assert.Equal("dl_f2_u2.bin: checksum mismatch", e.Message);
    }
}
