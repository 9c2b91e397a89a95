namespace RennoRex.Platform;

/// <summary>
/// The byte layout of a frame's pixels in memory.
/// </summary>
public enum VideoPixelFormat
{
    /// <summary>Planar YUV 4:2:0: a full-resolution luma plane and two half-resolution chroma planes.</summary>
    I420,

    /// <summary>4 bytes per pixel in B, G, R, A byte order (SDL <c>ARGB8888</c>).</summary>
    Bgra32,

    /// <summary>4 bytes per pixel in R, G, B, A byte order (SDL <c>ABGR8888</c>).</summary>
    Rgba32,
}
