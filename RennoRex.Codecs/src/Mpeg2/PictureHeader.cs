/*
 * Picture coding types and a plain record of picture header fields, coding extension flags and two
 * optional quant matrices held inline, so copying the struct copies them.
 */
namespace RennoRex.Codecs.Mpeg2;

internal enum PictureCodingType
{
    /// <summary>
    /// Values start at 1, so a default PictureCodingType of 0 matches no named type.
    /// </summary>
    I = 1,
    P = 2,
    B = 3,
}

internal struct PictureHeader
{
    public int TemporalReference;
    public PictureCodingType CodingType;
    public int VbvDelay;
    public bool HasExtension;
    public FCodes FCode;
    public int IntraDcPrecision;
    public int PictureStructure;
    public bool TopFieldFirst;
    public bool FramePredFrameDct;
    public bool ConcealmentMotionVectors;
    public bool QScaleType;
    public bool IntraVlcFormat;
    public bool AlternateScan;
    public bool RepeatFirstField;
    public bool ProgressiveFrame;
    public bool HasIntraMatrixOverride;
    public QuantMatrix IntraMatrixOverride;
    public bool HasNonIntraMatrixOverride;
    public QuantMatrix NonIntraMatrixOverride;
}
