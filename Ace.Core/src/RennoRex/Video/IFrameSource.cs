namespace RennoRex.Video;

/// <summary>
/// A stream of decoded pictures with independent frame positions.
/// </summary>
public interface IFrameSource : IDisposable
{
    /// <summary>
    /// Frame positions are independent, so SeekSequential can start anywhere; every frame read is
    /// released to Pool.
    /// </summary>
    VideoInfo Info { get; }

    /// <summary>
    /// The pool <see cref="ReadNext"/> returns its frames from. The caller releases them here.
    /// </summary>
    FramePool Pool { get; }

    /// <summary>
    /// Continue reading after <paramref name="frame"/>.
    /// </summary>
    void SeekSequential(int frame);

    /// <summary>
    /// The next frame not returned before, or false at a true end of stream. The caller owns the
    /// retain and releases it when the picture has been consumed.
    /// </summary>
    bool ReadNext(out VideoFrame frame);
}
