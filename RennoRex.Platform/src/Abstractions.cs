namespace RennoRex.Platform;

/// <summary>How a pixel block is combined with the existing drawing.</summary>
public enum DrawMode
{
    /// <summary>Source-over alpha blend.</summary>
    Over,

    /// <summary>Overwrite the destination, including its alpha.</summary>
    Replace
}

/// <summary>
/// A software-drawn canvas that the display composes over the picture.
/// </summary>
public interface IOverlayCanvas
{
    /// <summary>Pixel width of the canvas.</summary>
    int Width { get; }

    /// <summary>Pixel height of the canvas.</summary>
    int Height { get; }

    /// <summary>The version of the canvas contents.</summary>
    int Version { get; }

    /// <summary>The canvas pixels.</summary>
    Span<byte> Pixels { get; }

    /// <summary>Fills the whole canvas with one colour.</summary>
    void Clear(Rgba color = default);

    /// <summary>Fills a rectangle of canvas pixels; parts outside the canvas are clipped away.</summary>
    void FillRect(int x, int y, int width, int height, Rgba color, DrawMode mode = DrawMode.Over);

    /// <summary>Draws <paramref name="image"/> at (<paramref name="x"/>, <paramref name="y"/>); parts outside the canvas are clipped away.</summary>
    void DrawImage(RgbaBitmap image, int x, int y, DrawMode mode = DrawMode.Over);

    /// <summary>Draws the <paramref name="srcWidth"/>×<paramref name="srcHeight"/> block of <paramref name="image"/> at (<paramref name="srcX"/>, <paramref name="srcY"/>) to (<paramref name="x"/>, <paramref name="y"/>), clipped.</summary>
    void DrawImage(RgbaBitmap image, int srcX, int srcY, int srcWidth, int srcHeight, int x, int y, DrawMode mode = DrawMode.Over);

    /// <summary>Signals the next <see cref="IDisplay.Present"/> that the canvas pixels changed.</summary>
    void MarkDirty();
}
