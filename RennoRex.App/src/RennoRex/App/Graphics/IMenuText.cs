using RennoRex.Platform;

namespace RennoRex.App.Graphics;

/// <summary>The three text sizes of the menu panel.</summary>
public enum MenuTextKind
{
    Title,
    Item,
    Hint,
}

/// <summary>
/// A text renderer for the menu layer: the TrueType faces (<see cref="TtfMenuText"/>) or the
/// built-in block font (<see cref="BlockMenuText"/>).
/// </summary>
public interface IMenuText
{
    /// <summary>The pixel size <paramref name="text"/> takes when drawn.</summary>
    (int Width, int Height) Measure(string text, MenuTextKind kind);

    /// <summary>Draws the text with its top-left corner at (x, y), its colour scaled by <paramref name="alpha"/>.</summary>
    void Draw(IOverlayCanvas canvas, string text, MenuTextKind kind, int x, int y, Rgba color, float alpha);

    /// <summary>Draws a blurred glow of the text in <paramref name="color"/>, lined up with the text at (x, y).</summary>
    void DrawGlow(IOverlayCanvas canvas, string text, MenuTextKind kind, int x, int y, Rgba color, float alpha, int radius);
}
