using System.IO.Compression;
using RennoRex.Boards.Lair;
using RennoRex.Laserdisc;

namespace RennoRex.Boards.Tests;

public class LairBoardTests
{
    /// <summary>
    /// Z80 code at the reset address: the tick interrupt on (IM 1), an LED digit, the controls into
    /// RAM, then "200", Enter and Play through the player port (data at E020, latched by control
    /// bit 5 going low at E008).
    /// </summary>
    private static readonly byte[] Program =
    [
        0x31, 0x00, 0xA8, 0xED, 0x56, 0xFB, // 00 LD SP,A800 ; IM 1 ; EI
        0x3E, 0x05, 0x32, 0x30, 0xE0,       // 06 LD A,5 ; LD (E030),A      LED digit 0
        0x3A, 0x08, 0xC0, 0x32, 0x00, 0xA0, // 0B LD A,(C008) ; LD (A000),A  controls into RAM
        0x21, 0x50, 0x00,                   // 11 LD HL,0050                 command bytes
        0x06, 0x05,                         // 14 LD B,5
        0x7E, 0x32, 0x20, 0xE0,             // 16 LD A,(HL) ; LD (E020),A    data
        0x3E, 0x10, 0x32, 0x08, 0xE0,       // 1A LD A,10 ; LD (E008),A      latch
        0x3E, 0x30, 0x32, 0x08, 0xE0,       // 1F LD A,30 ; LD (E008),A
        0x23, 0x10, 0xEF,                   // 24 INC HL ; DJNZ 16
        0x18, 0xFE,                         // 27 JR $
    ];

    /// <summary>At 38 (IM 1): counts the ticks at A001.</summary>
    private static readonly byte[] Tick =
    [
        0xF5, 0x3A, 0x01, 0xA0, 0x3C,       // 38 PUSH AF ; LD A,(A001) ; INC A
        0x32, 0x01, 0xA0, 0xF1,             // 3D LD (A001),A ; POP AF
        0xFB, 0xED, 0x4D,                   // 41 EI ; RETI
    ];

    private static readonly byte[] Commands = [0x8F, 0x3F, 0x3F, LdpCodes.Enter, LdpCodes.Play];

    [Theory]
    [InlineData("lair")]
    [InlineData("ace")]
    public void ProgramLightsLedReadsControlsCountsTicksAndPlaysFromFrame200(string game)
    {
        var profile = GameProfile.ByName(game)!;
        string zip = BoardKit.RomSet(profile.Definition, ("maincpu", 0, Program), ("maincpu", 0x38, Tick), ("maincpu", 0x50, Commands));
        LairFamilyBoard board = game == "lair"
            ? LairBoard.CreateSimulated(LairGame.LoadRom(zip))
            : AceBoard.CreateSimulated(AceGame.LoadRom(zip));
        board.SetInput(LairInput.Sword, true);

        board.RunSeconds(1.5);

        Assert.Equal(5, board.Led[0]);
        Assert.Equal(0xEF, board.Ram[0]);
        Assert.InRange(board.Ram[1], 44, 45);       // 1.5 s of the 1001/30000 s tick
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

    /// <summary>An ace step of 18 four-byte move entries reports 17 and reads its trailer after the last one.</summary>
    [Fact]
    public void AnAceStepWithMoreThan17EntriesReadsItsTrailer()
    {
        var rom = new byte[0xA000];
        rom[0x2185] = 0x00; rom[0x2186] = 0x22;                // level 1's step list at 2200
        rom[0x2200] = 0x00; rom[0x2201] = 0x23;                // its one step at 2300
        for (int n = 0; n < 18; n++) rom[0x2300 + 4 * n] = 0x80;
        new byte[] { 0x00, 0x00, 30, 0x00, 0x00, 0xE8, 0x03 }.CopyTo(rom, 0x2348);

        var step = Assert.Single(StepTable.Decode(GameProfile.Ace, rom));

        Assert.Equal((17, 1000, 30), (step.Entries, step.Frame, step.Length));
    }
}
