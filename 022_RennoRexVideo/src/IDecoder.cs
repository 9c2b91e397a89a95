using System.Runtime.CompilerServices;

namespace RennoRex.Video;

/// <summary>Field order of the displayed pictures.</summary>
public enum FieldOrder
{
    /// <summary>
    /// As the first member, it is what default(FieldOrder) gives.
    /// </summary>
    Unknown,
    Progressive,
    TopFieldFirst,
    BottomFieldFirst,
}

/// <summary>Observes the calls to a decoder: pictures sent, end of stream and flushes.</summary>
internal interface IDecoderProbe
{
    void BeforeCall();
    void AfterCall();
    void Sent(ReadOnlySpan<byte> picture, long tag, bool lastInFile);
    void SentEof();
    void Flushed();
}
