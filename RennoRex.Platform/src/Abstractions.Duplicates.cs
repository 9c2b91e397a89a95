namespace RennoRex.Platform;

/// <summary>
/// 32-bit straight-alpha RGBA colour.
/// </summary>
public record struct Rgba(byte R, byte G, byte B, byte A);

/// <summary>
/// A floating-point axis-aligned rectangle in window pixels.
/// </summary>
public record struct RectF(float X, float Y, float Width, float Height)
{
    /// <summary>
    /// The rectangle is half-open: the left and top edges are inside, the right and bottom edges
    /// are not. That means two rectangles sharing an edge never both contain a point on it. With X
    /// = 10 and Width = 5, x = 14.9 is inside and 15 is outside. A zero or negative size contains
    /// nothing.
    /// </summary>
    public bool Contains(float px, float py) => px >= X && px < X + Width && py >= Y && py < Y + Height;
}

/// <summary>
/// A safe-area inset in window pixels: how far the renderable inner region is pulled in from
/// each window edge.
/// </summary>
public readonly record struct Margins(double Left = 0, double Right = 0, double Top = 0, double Bottom = 0);
