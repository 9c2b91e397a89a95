using RennoRex.Boards.Firefox;

namespace RennoRex.Boards.Tests;

public class FirefoxBoardTests
{
    /// <summary>
    /// 6809 code at 0x4400: an alpha colour and one character cell, a sprite colour and one sprite
    /// strip (code 257 in slot 0), DIP 0x4103 into RAM, the search command F0 12 34 to the player
    /// (each byte latched at 0x42A0 and handed over by 0xFF at 0x4287), then the sound CPU let run.
    /// </summary>
    private static readonly byte[] Main =
    [
        0x86, 0xFF, 0xB7, 0x2C, 0x01, 0x86, 0x03, 0xB7, 0x2E, 0x01, // 4400 alpha colour 1: red, level 3
        0x86, 0x01, 0xB7, 0x10, 0x00,                               // 440A cell (0,0) = character 1
        0x86, 0xFF, 0xB7, 0x29, 0x01, 0x86, 0x03, 0xB7, 0x2A, 0x01, // 440F sprite colour 1: green, level 3
        0x86, 0x40, 0xB7, 0x20, 0x00, 0xB7, 0x20, 0x02,             // 4419 flags 40 (codes 256+), v = 40
        0x86, 0x80, 0xB7, 0x20, 0x01, 0x86, 0x01, 0xB7, 0x20, 0x08, // 4421 u = 80, slot 0 = 1
        0xB6, 0x41, 0x03, 0xB7, 0x00, 0x10,                         // 442B LDA 4103 ; STA 0010
        0x8E, 0x44, 0x50,                                           // 4431 LDX #4450
        0xA6, 0x80, 0xB7, 0x42, 0xA0, 0x86, 0xFF, 0xB7, 0x42, 0x87, // 4434 LDA ,X+ ; STA 42A0 ; 4287 = FF
        0x8C, 0x44, 0x53, 0x26, 0xF1,                               // 443E CMPX #4453 ; BNE 4434
        0x7F, 0x42, 0x81, 0x20, 0xFE,                               // 4443 CLR 4281 ; BRA *
    ];

    /// <summary>6502 code at 0xC000: POKEY 0 set up and channel 1 playing a pure tone.</summary>
    private static readonly byte[] Sound =
    [
        0xA9, 0x00, 0x8D, 0x08, 0x20, 0xA9, 0x03, 0x8D, 0x0F, 0x20, // C000 AUDCTL 0, SKCTL 3
        0xA9, 0x40, 0x8D, 0x00, 0x20, 0xA9, 0xAF, 0x8D, 0x01, 0x20, // C00A AUDF1 40, AUDC1 AF
        0x4C, 0x14, 0xC0,                                           // C014 JMP C014
    ];

    [Fact]
    public void ProgramDrawsBothLayersSearchesAndSounds()
    {
        string zip = BoardKit.RomSet(FirefoxGame.Definition,
            ("maincpu", 0x0400, Main), ("maincpu", 0x0450, [0xF0, 0x12, 0x34]), ("maincpu", 0xBFFE, [0x44, 0x00]),
            ("sound", 0x4000, Sound), ("sound", 0x7FFA, [0x14, 0xC0, 0x00, 0xC0, 0x14, 0xC0]),
            ("chars", 32, Enumerable.Repeat((byte)0x10, 32).ToArray()),
            ("gfx0", 257 * 128, Enumerable.Repeat((byte)0x11, 128).ToArray()));
        var options = new FirefoxOptions { Dip4103 = 0x5A, WindowX = 0, WindowY = 0, WindowWidth = 512, WindowHeight = 512 };
        var board = FirefoxBoard.CreateSimulated(FirefoxGame.LoadRoms(zip), options);

        board.RunSeconds(0.2);

        Assert.Equal(0x5A, board.Ram[0x10]);
        Assert.Equal(1, board.Player.SearchCount);
        Assert.Equal(1234, board.Player.LastTarget);

        var rgba = new byte[512 * 512 * 4];
        board.Video.RenderRgba(rgba, 512, 512);
        Assert.Equal([255, 0, 3, 255], rgba[..4]);
        Assert.Equal(32, board.Video.AlphaPixels);
        // The strip's bottom edge is (571 - 0x80) * 0.93, its left (0x40 + 15) * 0.986; slot 0 is
        // the top of eight 16-unit rows.
        int at = (295 * 512 + 80) * 4;
        Assert.Equal([0, 255, 3, 255], rgba[at..(at + 4)]);
        Assert.Equal(16 * 15, board.Video.SpritePixels);

        Assert.Equal(4, board.PokeyWrites[0]);
        var stereo = new short[2 * 4800];
        board.RenderAudio(stereo, 48000);
        Assert.Contains(stereo.Where((_, i) => i % 2 == 0), s => s != 0);
    }

    /// <summary>
    /// The alpha layer's colour rules: a solid cell in a colour (not grey) is left out unless boxes
    /// go by their level, a colour's level 1-3 is its opacity unless every level is opaque, and an
    /// opaque coloured background (the hit flash) is drawn at the chosen strength.
    /// </summary>
    [Theory]
    [InlineData("", 0, 0)]
    [InlineData("boxes by level", 0, 255)]
    [InlineData("", 8, 0x55)]
    [InlineData("solid", 8, 255)]
    [InlineData("", 100, 128)]
    public void AlphaColoursFollowTheirLevelsAndBoxRule(string option, int x, int alpha)
    {
        var chars = new byte[FirefoxGame.CharSize];
        Array.Fill(chars, (byte)0x11, 32, 32);                 // character 1: all colour 1
        Array.Fill(chars, (byte)0x22, 64, 32);                 // character 2: all colour 2
        var ram = new byte[FirefoxBoard.RamSize];
        ram[0x1000] = 1;
        ram[0x1001] = 2;
        (ram[0x2C01], ram[0x2E01]) = (0xFF, 0x03);             // colour 1: red, level 3
        (ram[0x2C02], ram[0x2D02], ram[0x2E02]) = (0x41, 0x41, 0x41); // colour 2: grey, level 1
        (ram[0x2800], ram[0x2900], ram[0x2A00]) = (0xFF, 0xFF, 0x03); // background: yellow, level 3
        var video = new FirefoxVideo(new byte[FirefoxGame.Gfx0Size], new byte[FirefoxGame.Gfx1Size], chars, ram)
        {
            Options = new FirefoxOptions
            {
                WindowX = 0, WindowY = 0, WindowWidth = 512, WindowHeight = 512,
                ColouredBoxesTransparent = option != "boxes by level", LevelIsOpacity = option != "solid",
                ShowBackdrop = x == 100,
            },
        };
        video.Snapshot();

        var rgba = new byte[512 * 512 * 4];
        video.RenderRgba(rgba, 512, 512);

        Assert.Equal(alpha, rgba[x * 4 + 3]);
    }
}
