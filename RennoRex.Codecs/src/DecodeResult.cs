namespace RennoRex.Codecs;

/// <summary>The outcome of decoding a picture.</summary>
public enum DecodeResult
{
    /// <summary>One picture was decoded.</summary>
    Frame,

    /// <summary>More input is needed before a picture can be produced.</summary>
    NeedInput,

    /// <summary>The end of the stream was reached.</summary>
    EndOfStream,

    /// <summary>The stream is erroneous.</summary>
    Error,
}
