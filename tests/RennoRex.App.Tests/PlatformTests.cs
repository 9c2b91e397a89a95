using System.Runtime.InteropServices;
using RennoRex.App.Graphics;
using RennoRex.App.Rom;
using RennoRex.Boards.Lair;
using RennoRex.Platform;
using RennoRex.Singe;

namespace RennoRex.App.Tests;

/// <summary>The block font, PNG sprites, the LED strip and the native-library resolvers of ace.</summary>
public class PlatformTests
{
    static bool Lit(IOverlayCanvas c, int x, int y) => c.Pixels[(y * c.Width + x) * 4 + 3] != 0;

    [Fact]
    public void BlockFontDrawsAGlyphInScaledDots()
    {
        // '1' is the columns 0x00 0x42 0x7F 0x40 0x00: ten dots, each 2 x 2 at scale 2.
        var c = new OverlayCanvas(16, 16);
        BlockFont.Draw(c, "1", 1, 1, 2, Rgba.White);
        Assert.Equal((10, 14), (BlockFont.Width("1", 2), BlockFont.Height(2)));
        int lit = 0;
        for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++) if (Lit(c, x, y)) lit++;
        Assert.Equal(40, lit);
        Assert.True(Lit(c, 5, 1) && Lit(c, 6, 14));     // the full middle column
        Assert.False(Lit(c, 1, 1) || Lit(c, 3, 1));     // empty first column, top dot of the second
        Assert.True(Lit(c, 3, 3) && Lit(c, 3, 13));     // its rows 1 and 6
    }

    [Fact]
    public void SpritesLoadFromPngAndDamagedOnesAreRefused()
    {
        byte[] rgba = { 255, 0, 0, 255, 0, 255, 0, 128, 0, 0, 255, 255, 9, 9, 9, 0 };
        var dir = Directory.CreateTempSubdirectory().FullName;
        string good = Path.Combine(dir, "s.png"), bad = Path.Combine(dir, "bad.png");
        byte[] png = PngEncoder.Encode(2, 2, rgba);
        File.WriteAllBytes(good, png);
        png[45] ^= 0xFF;   // inside the IDAT's zlib data
        File.WriteAllBytes(bad, png);

        var canvas = new OverlayCanvas(4, 4);
        var ov = new OverlayService(canvas, (w, h) => new OverlayCanvas(w, h), 4, 4, null);
        int sprite = ov.LoadSprite(good);
        ov.DrawSprite(sprite, 1, 1);
        Assert.Equal((2, 2), (ov.GetSpriteWidth(sprite), ov.GetSpriteHeight(sprite)));
        Assert.Equal(rgba.AsSpan(0, 8).ToArray(), canvas.Pixels.Slice((4 + 1) * 4, 8).ToArray());
        Assert.Equal(0, ov.LoadSprite(bad));
    }

    [Fact]
    public void LedStripDrawsTheDigitsOnceAChange()
    {
        var led = new LedDisplay();
        var strip = new LedStrip();
        var c = new OverlayCanvas(320, 240);
        Assert.True(strip.Update(c, led));
        Assert.False(strip.Update(c, led));

        // Player 2's last score digit (latch 5) becomes 1: segments b and c lit, a not.
        led.Write(5, 1);
        Assert.True(strip.Update(c, led));
        int x = 320 - 4 - 6, y = 2;   // the digit's box: 6 x 11 at one unit per 320 pixels
        byte Red(int px, int py) => c.Pixels[(py * 320 + px) * 4];
        Assert.True(Red(x + 5, y + 3) > 0xC0);   // segment b
        Assert.True(Red(x + 5, y + 8) > 0xC0);   // segment c
        Assert.True(Red(x + 2, y) < 0x80);       // segment a, unlit
    }

    [Fact]
    public void EachNativeResolverInstallsOnce()
    {
        // SDL3 (platform), Lua 5.1 (Singe) and SDL3_ttf (ace) each resolve in their own assembly;
        // SDL3_ttf is absent here, so the menus fall back to the block font.
        PlatformLibrary.EnsureLoaded();
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(LuaNative.EnvVar)))
            Environment.SetEnvironmentVariable(LuaNative.EnvVar,
                $"/usr/lib/{(RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64")}-linux-gnu/liblua5.1.so.0");
        using (var lua = new LuaState()) Assert.True(lua.DoString("x = 1").Ok);
        Assert.False(SdlTtf.TryInit(null, null));
        Assert.False(SdlTtf.TryInit(null, null));
        Assert.NotNull(SdlTtf.InitError);
    }
}
