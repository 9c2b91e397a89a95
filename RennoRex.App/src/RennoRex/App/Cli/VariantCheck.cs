using RennoRex.App.Rom;
using RennoRex.Boards.Lair;
using RennoRex.Video;

namespace RennoRex.App.Cli;

/// <summary>
/// Resolves an identified disc's frame map, preferring a per-game strategy where one exists,
/// otherwise the game's default profile.
/// </summary>
public static class VariantCheck
{
    public sealed record Result(FrameMap Map, string? Warning);

    /// <param name="variantId">A recognised variant's id, such as cliff's "24p" or "30i": it picks
    /// that build's map where no video name does.</param>
    public static Result MapFor(string gameId, VideoInfo info, int? offset = null, double? scale = null, double? bias = null,
        string? videoName = null, string? variantId = null)
    {
        // Every arm sets this through its out parameter, so it is assigned before the result is
        // built.
        string? warn;
        // Ids without their own method use their named profile, and an id GameProfile.ByName does
        // not know falls back to the Lair profile instead of failing. Only cobra uses bias and
        // only cliff uses videoName (or the variant id in its place); the other arms ignore them.
        FrameMap map = gameId switch
        {
            "cliff" => FrameMap.ForCliff(info, offset, scale, out warn, videoName ?? variantId),
            "cobra" => FrameMap.ForCobra(info, offset, scale, bias, out warn),
            "firefox" => FrameMap.ForFirefox(info, offset, scale, out warn),
            "sdq" => FrameMap.ForSdq(info, offset, scale, out warn),
            "roadblaster" => FrameMap.ForRoadBlaster(info, offset, scale, out warn),
            "badlands" => FrameMap.ForBadlands(info, offset, scale, out warn),
            "bega" => FrameMap.ForBega(info, offset, scale, out warn),
            "esh" => FrameMap.ForEsh(info, offset, scale, out warn),
            "interstellar" => FrameMap.ForInterstellar(info, offset, scale, out warn),
            "mach3" => FrameMap.ForMach3(info, offset, scale, out warn),
            _ => FrameMap.ForVideo(GameProfile.ByName(gameId) ?? GameProfile.Lair, info, offset, scale, out warn),
        };
        return new Result(map, warn);
    }

    /// <summary>A frame rate for display — three places is plenty (25, 23.976, 29.97).</summary>
    public static string Fps(Rational r) => r.ToDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
