/*
 * Plain record of sequence header fields, holding both quant matrices inline so copying the struct
 * copies them.
 */
namespace RennoRex.Codecs.Mpeg2;

internal struct SequenceHeader
{
    public int Width, Height;
    public int AspectRatioCode;
    public int FrameRateCode;
    public int BitRate;
    public int VbvBufferSize;
    public bool HasExtension;
    public int ProfileAndLevel;
    public bool ProgressiveSequence;
    public int ChromaFormat;
    public bool LowDelay;
    public int FrameRateExtN, FrameRateExtD;
    public QuantMatrix IntraMatrix;
    public QuantMatrix NonIntraMatrix;
}
