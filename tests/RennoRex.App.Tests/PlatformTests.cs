using RennoRex.App.Graphics;
using RennoRex.Platform;
using RennoRex.Singe;
using TestKit;

namespace RennoRex.App.Tests;

/// <summary>PNG sprites and the native-library resolvers of ace.</summary>
public class PlatformTests
{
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
    public void EachNativeResolverInstallsOnce()
    {
        // SDL3 (platform), Lua 5.1 (Singe) and SDL3_ttf (ace) each resolve in their own assembly;
        // SDL3_ttf is absent here, so the menus fall back to the block font.
        PlatformLibrary.EnsureLoaded();
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(LuaNative.EnvVar)))
            Environment.SetEnvironmentVariable(LuaNative.EnvVar, AceRunner.Lua51);
        using (var lua = new LuaState()) Assert.True(lua.DoString("x = 1").Ok);
        Assert.False(SdlTtf.TryInit(null, null));
        Assert.False(SdlTtf.TryInit(null, null));
        Assert.NotNull(SdlTtf.InitError);
    }
}
