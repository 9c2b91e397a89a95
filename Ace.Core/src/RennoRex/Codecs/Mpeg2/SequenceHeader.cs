/*
 * Holds an MPEG-2 sequence header, the sequence extension fields and the sequence's intra and
 * non-intra quantiser matrices.
 */
namespace RennoRex.Codecs.Mpeg2;

/// <summary>sequence_header plus sequence_extension.</summary>
internal struct SequenceHeader
{
    public int Width;
    public int Height;
    public int AspectRatioCode;
    public int FrameRateCode;
    public int BitRate;              // bits/400, as on the wire
    public int VbvBufferSize;

    public bool HasExtension;        // MPEG-2 stream
    public int ProfileAndLevel;
    public bool ProgressiveSequence;
    public int ChromaFormat;         // 1 = 4:2:0
    public bool LowDelay;
    public int FrameRateExtN;        // numerator
    public int FrameRateExtD;        // denominator

    /// <summary>
    /// Zigzag-ordered like every QuantMatrix; PictureHeader keeps its overrides in separate fields.
    /// </summary>
    public QuantMatrix IntraMatrix;
    public QuantMatrix NonIntraMatrix;
}
