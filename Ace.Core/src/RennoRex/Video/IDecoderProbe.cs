namespace RennoRex.Video;

/// <summary>
/// Watches the calls made to one decoder.
/// </summary>
internal interface IDecoderProbe
{
    /// <summary>
    /// BeforeCall and AfterCall come in pairs around each watched call.
    /// </summary>
    void BeforeCall();
    void AfterCall();

    /// <summary>The caller handed the decoder a picture tagged <paramref name="tag"/>.</summary>
    void Sent(ReadOnlySpan<byte> picture, long tag, bool lastInFile);

    /// <summary>The caller told the decoder there are no more pictures.</summary>
    void SentEof();

    /// <summary>The caller told the decoder to forget its pictures and byte position.</summary>
    void Flushed();
}
