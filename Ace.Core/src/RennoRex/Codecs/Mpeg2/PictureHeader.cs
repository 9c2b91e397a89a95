/*
 * Holds one parsed MPEG-2 picture header together with its coding-extension fields and any
 * per-picture quantiser matrix overrides.
 */
namespace RennoRex.Codecs.Mpeg2;

/// <summary>picture_header plus its optional extensions.</summary>
internal struct PictureHeader
{
    public int TemporalReference;
    public PictureCodingType CodingType;
    public int VbvDelay;

    public bool HasExtension;
    /// <summary>
    /// Four codes, forward and backward by horizontal and vertical, stored as an inline array.
    /// </summary>
    public FCodes FCode;
    public int IntraDcPrecision;     // 8, 9, 10 or 11 bits
    public int PictureStructure;
    public bool TopFieldFirst;
    public bool FramePredFrameDct;
    public bool ConcealmentMotionVectors;
    public bool QScaleType;
    public bool IntraVlcFormat;
    public bool AlternateScan;
    public bool RepeatFirstField;
    public bool ProgressiveFrame;

    /// <summary>
    /// Each Has flag says whether the matrix after it was filled for this picture.
    /// </summary>
    public bool HasIntraMatrixOverride;
    public QuantMatrix IntraMatrixOverride;
    public bool HasNonIntraMatrixOverride;
    public QuantMatrix NonIntraMatrixOverride;
}
