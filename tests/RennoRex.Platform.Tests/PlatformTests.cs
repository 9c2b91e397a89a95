/*
 * Tests native platform pieces: the Lua 5.1 binding used by Singe, the loading of the SDL3
 * library, and the aspect-fit maths that places the picture in the window. Lua chunks are loaded
 * under the name game.singe and run with PCall. A registered host function that throws
 * LuaHostError shows how host errors turn into Lua errors. The aspect tests check the fitted
 * rectangle, the margin width and the mapping of window points to canvas points against
 * hand-worked numbers.
 */
using System.Runtime.InteropServices;
using RennoRex.Platform;
using RennoRex.Singe;

namespace RennoRex.Platform.Tests;

/// <summary>
/// The Lua tests need liblua5.1, and the SDL test needs libSDL3.so.0 in the output folder. The
/// paths used are the Linux ones.
/// </summary>
public class PlatformTests
{
    /// <summary>Debian's liblua5.1-0, unless RENNOREX_LUA51 already names a library.</summary>
    static LuaState NewLua()
    {
        // An existing setting is left as is, so a machine with Lua in another place can point the
        // tests at it.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(LuaNative.EnvVar)))
        {
            // Any architecture other than Arm64 is treated as x86_64.
            string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64";
            // This is the multiarch library path, for example
            // /usr/lib/x86_64-linux-gnu/liblua5.1.so.0.
            Environment.SetEnvironmentVariable(LuaNative.EnvVar, $"/usr/lib/{arch}-linux-gnu/liblua5.1.so.0");
        }
        // The environment variable must be set before this constructor runs, so that the native
        // library is found.
        return new LuaState();
    }

    [Theory]
    [InlineData("x = 6 * 7", null)]
    [InlineData("x = = 1", "game.singe:1: unexpected symbol near '='")]
    [InlineData("local t\nx = t.y", "game.singe:2: attempt to index local 't' (a nil value)")]
    [InlineData("x = 1\nhost(-1)", "game.singe:2: bad argument #1 to 'host'")]
    public void LuaChunksLoadRunAndReportTheirLine(string code, string? error)
    {
        using var lua = NewLua();
        // A host function's LuaHostError becomes a Lua error at the calling line, as Singe's calls do.
        lua.Register("host", l => l.CheckNumber(1, "host") < 0 ? throw new LuaHostError("bad argument #1 to 'host'") : 0, 0);
        // The leading @ makes Lua use game.singe as the chunk's file name, which is why error
        // messages begin with "game.singe:" and the line number.
        var r = lua.LoadBuffer(System.Text.Encoding.UTF8.GetBytes(code), "@game.singe");
        // PCall runs only if the chunk compiled. A syntax error leaves its message in r from
        // LoadBuffer.
        if (r.Ok) r = lua.PCall(0, 0);

        if (error is null)
        {
            Assert.True(r.Ok, r.Error);
            Assert.Equal(42, lua.GetGlobalNumber("x"));
        }
        else
        {
            Assert.False(r.Ok);
            // StartsWith lets the runtime add text after the expected message.
            Assert.StartsWith(error, r.Error);
        }
        // The stack must be empty after both success and error, so no call leaves values behind.
        Assert.Equal(0, lua.Top);
    }

    [Fact]
    public void SdlLoadsFromTheCopyBesideTheProgram()
    {
        PlatformLibrary.EnsureLoaded();
        // The library must load from the program's own folder, not from a system copy.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "libSDL3.so.0"), PlatformLibrary.LoadedFrom);
    }

    /// <summary>
    /// Pillarbox: 1080 × 4 / 3 = 1440 wide, with (1920 − 1440) / 2 = 240 on each side. Letterbox:
    /// 640 × 9 / 16 = 360 high, with (480 − 360) / 2 = 60 above and below. An aspect of 0 gives an
    /// empty rectangle.
    /// </summary>
    [Theory]
    [InlineData(4.0 / 3, 1920, 1080, 240, 0, 1440, 1080)]  // pillarbox
    [InlineData(16.0 / 9, 640, 480, 0, 60, 640, 360)]      // letterbox
    [InlineData(0.0, 640, 480, 0, 0, 0, 0)]                // no aspect: nothing drawn
    public void AspectFitCentresThePicture(double aspect, int w, int h, float x, float y, float pw, float ph)
    {
        var fit = AspectFit.Compute(aspect, w, h);
        Assert.Equal(new RectF(x, y, pw, ph), fit);
        // The narrowest side margin equals the pillarbox offset, and it is 0 when the picture is
        // letterboxed.
        Assert.Equal(x, AspectMargins.Compute(aspect, w, h).MinSideWidth);
        // The picture's centre is the canvas centre; a point in the bar maps nowhere.
        Assert.Equal(pw > 0, AspectFit.TryMapToCanvas(fit, w / 2f, h / 2f, 320, 240, out float cx, out float cy));
        if (pw > 0) Assert.Equal((160f, 120f), (cx, cy));
        // For a pillarbox, one pixel left of the picture lies inside the bar. For a letterbox, x −
        // 1 is -1, which is off the window. Both must fail to map.
        Assert.False(AspectFit.TryMapToCanvas(fit, x - 1, h / 2f, 320, 240, out _, out _));
    }
}
