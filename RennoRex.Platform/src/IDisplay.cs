namespace RennoRex.Platform;

/// <summary>
/// A window with a hardware renderer that shows video frames and overlay canvases and
/// collects input.
/// </summary>
public interface IDisplay : IDisposable
{
    /// <summary>The window title bar text.</summary>
    string Title { get; set; }

    /// <summary>Window width and height in screen pixels.</summary>
    (int Width, int Height) WindowSize { get; }

    /// <summary>Switches between windowed and fullscreen.</summary>
    bool Fullscreen { get; set; }

    /// <summary>Enables or disables vertical synchronisation.</summary>
    bool VSync { get; set; }

    /// <summary>The aspect ratio the picture is shown at.</summary>
    double DisplayAspect { get; set; }

    /// <summary>Shows or hides the mouse cursor over the window.</summary>
    bool CursorVisible { get; set; }

    /// <summary>The overlay canvas drawn over the picture.</summary>
    IOverlayCanvas Overlay { get; }

    /// <summary>Whether <see cref="Overlay"/> is drawn.</summary>
    bool OverlayVisible { get; set; }

    /// <summary>The HUD canvas, with its own visibility and resolution.</summary>
    IOverlayCanvas Hud { get; }

    /// <summary>Whether <see cref="Hud"/> is drawn.</summary>
    bool HudVisible { get; set; }

    /// <summary>Resizes the HUD canvas to the given pixel resolution.</summary>
    IOverlayCanvas SetHudSize(int width, int height);

    /// <summary>The canvas of the top overlay zone.</summary>
    IOverlayCanvas Top { get; }

    /// <summary>Whether <see cref="Top"/> is drawn.</summary>
    bool TopVisible { get; set; }

    /// <summary>Resizes the top canvas to the given pixel resolution.</summary>
    IOverlayCanvas SetTopSize(int width, int height);

    /// <summary>The renderer's actual output size in physical pixels.</summary>
    (int Width, int Height) RenderSize { get; }

    /// <summary>The safe-area inset currently applied.</summary>
    Margins CurrentMargins { get; }

    /// <summary>Resizes the overlay canvas to the given pixel resolution.</summary>
    IOverlayCanvas SetOverlaySize(int width, int height);

    /// <summary>A snapshot of the held keys, buttons and sticks as of the last drained events.</summary>
    InputState Input { get; }

    /// <summary>
    /// Uploads one frame given as three planar I420 byte planes.
    /// </summary>
    void SubmitI420(int width, int height,
                    ReadOnlySpan<byte> yPlane, int yStride,
                    ReadOnlySpan<byte> uPlane, int uStride,
                    ReadOnlySpan<byte> vPlane, int vStride);

    /// <summary>
    /// Uploads one frame from a packed pixel buffer: <paramref name="stride"/> is the distance
    /// in bytes between consecutive rows.
    /// </summary>
    void SubmitPacked(int width, int height, VideoPixelFormat format,
                      ReadOnlySpan<byte> pixels, int stride);

    /// <summary>The size of the most recently submitted frame, as (Width, Height) in texture pixels.</summary>
    (int Width, int Height) VideoSize { get; }

    /// <summary>The rectangle of the window the picture is drawn in.</summary>
    RectF PictureRect { get; }

    /// <summary>Draws the current frame and the visible canvases to the window.</summary>
    void Present();

    /// <summary>
    /// Pops the next window event, or returns false once the queue is empty.
    /// </summary>
    bool TryPollEvent(out PlatformEvent evt);

    /// <summary>
    /// Maps a window-pixel coordinate into the overlay canvas, returning false when it falls
    /// outside the picture the canvas is drawn over.
    /// </summary>
    bool TryWindowToOverlay(float windowX, float windowY, out float overlayX, out float overlayY);
}
