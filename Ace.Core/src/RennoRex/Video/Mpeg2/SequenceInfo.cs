namespace RennoRex.Video.Mpeg2;

/// <summary>Sequence header and extension fields as presentation sees them.</summary>
internal struct SequenceInfo
{
    public int Width;
    public int Height;
    public int AspectCode;
    /// <summary>
    /// Kept raw beside FrameRate, which already folds in the extension.
    /// </summary>
    public int FrameRateCode;
    public Rational FrameRate;   // frame_rate_extension applied
    public bool ProgressiveSequence;
    public bool HasExtension;
    public int ChromaFormat;
}
