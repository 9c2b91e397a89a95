namespace RennoRex.Video;

/// <summary>
/// A sequential source of displayed frames.
/// </summary>
public interface IFrameSource : IDisposable
{
    VideoInfo Info { get; }
    FramePool Pool { get; }

    /// <summary>
    /// Sets where the next <see cref="ReadNext"/> starts, in display order.
    /// </summary>
    void SeekSequential(int frame);

    /// <summary>Next displayed frame in display order, or false at the end of the file.</summary>
    bool ReadNext(out VideoFrame frame);
}
