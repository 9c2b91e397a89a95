using RennoRex.Platform;

namespace RennoRex.App.Graphics;

/// <summary>An opened font face that rasterises strings (the Singe overlay's fonts and the menu's TrueType faces).</summary>
public interface ITextFont : IDisposable
{
    /// <summary>
    /// The text in the colour (r, g, b) on a transparent bitmap; <paramref name="hard"/> gives
    /// hard edges (every pixel fully on or off) instead of smoothed ones. Null when nothing can be
    /// rendered, for example for an empty string.
    /// </summary>
    RgbaBitmap? Render(string text, byte r, byte g, byte b, bool hard);
}
