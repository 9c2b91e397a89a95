namespace RennoRex.Codecs;

/// <summary>Outcome of <see cref="Mpeg2VideoEngine.Decode"/>.</summary>
public enum DecodeResult
{
    /// <summary>A picture was decoded; call <see cref="Mpeg2VideoEngine.NextFrame"/> until that returns null.</summary>
    Frame,

    /// <summary>Send the next picture.</summary>
    NeedInput,

    /// <summary>The sequence end code has been seen; call <see cref="Mpeg2VideoEngine.Flush"/> and drain the last frames.</summary>
    EndOfStream,

    /// <summary>Corrupt picture; call <see cref="Mpeg2VideoEngine.NextFrame"/>, the error is attached to the frame.</summary>
    Error
}
