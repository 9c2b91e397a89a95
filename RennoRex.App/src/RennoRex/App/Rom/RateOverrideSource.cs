using RennoRex.Video;

namespace RennoRex.App.Rom;

/// <summary>A frame source that reports a <b>different frame rate</b> - only the rate.</summary>
///
/// <remarks>
/// Every position and every frame <b>request</b> goes to the inner source <b>unchanged</b>;
/// only <see cref="Info"/> carries the replacement rate.
/// </remarks>
/// <param name="inner">The source being decorated - it belongs to us from now on.</param>
/// <param name="rate">The rate to report instead.</param>
public sealed class RateOverrideSource(IFrameSource inner, Rational rate) : IFrameSource
{
    /// <inheritdoc />
    public VideoInfo Info { get; } = inner.Info with { FrameRate = rate };

    /// <inheritdoc />
    public FramePool Pool => inner.Pool;

    /// <inheritdoc />
    public void SeekSequential(int frame) => inner.SeekSequential(frame);

    /// <inheritdoc />
    public bool ReadNext(out VideoFrame frame) => inner.ReadNext(out frame);

    /// <inheritdoc />
    public void Dispose() => inner.Dispose();
}
