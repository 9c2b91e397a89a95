namespace RennoRex.Codecs.Mpeg2;

/// <summary>
/// Why the last picture could not be decoded.
/// </summary>
public enum Mpeg2Error
{
    /// <summary>
    /// None is the only success; every other value names why decoding stopped.
    /// </summary>
    None,
    NoPictureStartCode,
    FieldPictureUnsupported,
    ChromaFormatUnsupported,
    Mpeg1Unsupported,
    /// <summary>Larger than sequence_header_code allows (12 bits).</summary>
    SizeUnsupported,
    ScalableUnsupported,
    /// <summary>A slice could not be decoded.</summary>
    SliceError,
    /// <summary>A P or B picture without a reference yet.</summary>
    MissingReference
}
