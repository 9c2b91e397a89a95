namespace RennoRex.Video;

/// <summary>Observes the calls to a decoder: pictures sent, end of stream and flushes.</summary>
internal interface IDecoderProbe
{
    void BeforeCall();
    void AfterCall();
    void Sent(ReadOnlySpan<byte> picture, long tag, bool lastInFile);
    void SentEof();
    void Flushed();
}
