namespace RennoRex.Video.Mpeg2;

/// <summary>Picture header fields as presentation sees them.</summary>
internal struct PictureInfo
{
    public int TemporalReference;
    /// <summary>
    /// Raw value: 1 I, 2 P, 3 B, as in PictureCodingType.
    /// </summary>
    public int CodingType;
    public bool HasExtension;
    public int PictureStructure;
    public bool TopFieldFirst;
    public bool RepeatFirstField;
    public bool ProgressiveFrame;
}
