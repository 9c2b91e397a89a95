/*
 * Public reasons a decode can fail, with None meaning no error.
 */
namespace RennoRex.Codecs.Mpeg2;

public enum Mpeg2Error
{
    None,
    NoPictureStartCode,
    FieldPictureUnsupported,
    ChromaFormatUnsupported,
    Mpeg1Unsupported,
    SizeUnsupported,
    ScalableUnsupported,
    SliceError,
    MissingReference,
}
